/*
 * Writes a dfmbios DLL embedded in this assembly next to the running executable, and deletes it
 * again on disposal. DfmbiosLoader picks the 32- or 64-bit file by pointer size and hands the work
 * to _DllLoader. That class removes any existing copy, streams the resource to disk and marks
 * itself valid only if the file then exists. A failed copy is only reported on the console, and
 * construction goes on with IsValid false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXVEVO.ClientManagement
{
    class DfmbiosLoader : IDisposable
    {
        private _DllLoader loader = null;
        /// <summary>
        /// Held for the loader's lifetime and disposed in Dispose; it supplies the executable's
        /// folder and the module list for DumpDll.
        /// </summary>
        private Process proc = Process.GetCurrentProcess();
        public DfmbiosLoader()
        {
            var dir = System.IO.Path.GetDirectoryName(proc.MainModule.FileName);
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
            if (System.IntPtr.Size == 4)
            {
                loader = new _DllLoader(dir, "dfmbios32.dll");
            }
            else
            {
                loader = new _DllLoader(dir, "dfmbios64.dll");
            }
            if (loader.IsValid == false)
            {
                Console.WriteLine("Failed to copy dfmbios DLL.");
            }
        }

        /// <summary>
        /// Prints each loaded module whose name starts with dfmbios, which shows whether the
        /// written DLL has been loaded into the process.
        /// </summary>
        public void DumpDll()
        {
            foreach (ProcessModule m in proc.Modules)
            {
                if (m.ModuleName.StartsWith("dfmbios"))
                {
                    Console.WriteLine($"Module name: {m.ModuleName}");
                }
            }
        }

        public void Dispose()
        {
            if (loader != null)
            {
                loader.Dispose();
            }
            proc.Dispose();
        }

        private class _DllLoader : IDisposable
        {
            public bool IsValid { get; private set; }
            private string dllPath;

            private void CopyDllToDisk(string dllPath, string dllName)
            {
                // Takes the first resource whose name ends with the DLL name. With none, no file
                // is written and IsValid stays false.
                var resourceName = GetType().Assembly.GetManifestResourceNames().Where(n => n.EndsWith(dllName)).FirstOrDefault();
                if (string.IsNullOrEmpty(resourceName))
                {
                    return;
                }

                using (Stream stream = GetType().Assembly.GetManifestResourceStream(resourceName))
                {
                    try
                    {
                        using (Stream output = File.Create(dllPath))
                        {
                            byte[] buffer = new byte[4096];

                            // Copies in 4096-byte chunks until Read returns zero at the end of the
                            // stream.
                            while (true)
                            {
                                int read = stream.Read(buffer, 0, buffer.Length);

                                if (read <= 0)
                                {
                                    break;
                                }
                                output.Write(buffer, 0, read);
                            }
                        }
                    }
                    catch
                    {
                        // A partly written DLL is removed, so that the constructor sees no file.
                        File.Delete(dllPath);
                        return;
                    }
                }
            }

            public void Dispose()
            {
                if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                {
                    File.Delete(dllPath);
                }
            }

            public _DllLoader(string dirName, string dllName)
            {
                dllPath = System.IO.Path.Combine(dirName, dllName);
                // Removing an old copy first means that a file found after the copy can only come
                // from this run.
                if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                {
                    File.Delete(dllPath);
                }
                CopyDllToDisk(dllPath, dllName);

                if (!File.Exists(dllPath))
                {
                    return;
                }
                IsValid = true;
            }
        }
    }
}
