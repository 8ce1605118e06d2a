/*
 * Owns one PowerShell session with module scripts loaded from embedded resources, and runs
 * commands in it, returning their output as text. The constructor builds the session state,
 * subscribes to every side stream, queues one New-Module script per listed module and runs them.
 * Later RunPowerShellCommand calls reuse the same session. Stream records go to the virtual Trace
 * and Error hooks, which do nothing here, so subclasses decide what is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using Microsoft.PowerShell;

namespace IXVEVO.ClientManagement
{
    class PowerShellManagementObject : IDisposable
    {
        /// <summary>
        /// Read during construction, so a subclass must fill it with an initializer, not in its
        /// constructor body.
        /// </summary>
        protected virtual List<string> powerShellModules { get; set; } = new List<string>();
        /// <summary>
        /// Holds the output of the most recent run.
        /// </summary>
        protected IEnumerable<PSObject> results = new List<PSObject>();
        private InitialSessionState iss;
        private PowerShell powerShell;
        public PowerShellManagementObject()
        {
            powerShell = InitializePS();
        }

        public virtual void Dispose()
        {
            if (powerShell != null)
            {
                powerShell.Dispose();
                powerShell = null;
            }
        }

        /// <summary>
        /// Matches the first resource name ending with the given name and returns its text, or an
        /// empty string when none matches.
        /// </summary>
        private string ReadResourceContent(string resourceName)
        {
            string content = "";
            var resFile = GetType().Assembly.GetManifestResourceNames().Where(n => n.EndsWith(resourceName)).FirstOrDefault();
            if (string.IsNullOrEmpty(resFile))
            {
                return content;
            }
            using (StreamReader r = new StreamReader(GetType().Assembly.GetManifestResourceStream(resFile)))
            {
                content = r.ReadToEnd();
            }
            return content;
        }

        private Command CreateImportModuleCommand(string moduleName)
        {
            var moduleContent = ReadResourceContent(moduleName + ".psm1");
            // The module source is pasted inline into a script block, so a missing resource gives
            // an empty module rather than an error.
            return new Command("New-Module -ScriptBlock {" + moduleContent + " } -Name " + moduleName, true);
        }

        private PowerShell InitializePS()
        {
            Trace("Information", string.Format("{0} ----------- New run ------------", DateTime.Now.ToString()));

            iss = InitialSessionState.CreateDefault();
            // Unrestricted applies only to this session state. Only Windows takes a policy; elsewhere
            // scripts run unrestricted anyway.
            if (OperatingSystem.IsWindows()) iss.ExecutionPolicy = ExecutionPolicy.Unrestricted;

            powerShell = PowerShell.Create(iss);
            // do step when an element is added to the Debug stream
            powerShell.Streams.Debug.DataAdded += Debug_DataAdded;
            powerShell.Streams.Information.DataAdded += Information_DataAdded;
            powerShell.Streams.Warning.DataAdded += Warning_DataAdded;
            powerShell.Streams.Error.DataAdded += Error_DataAdded;
            powerShell.Streams.Verbose.DataAdded += Verbose_DataAdded;
            powerShell.Streams.Progress.DataAdded += Progress_DataAdded;

            // Import modules.
            powerShellModules.ForEach(r =>
                {
                    // Commands are only queued here; the argument-less run below executes them.
                    powerShell.Commands.AddCommand(CreateImportModuleCommand(r));
                }
            );

            // Complete initialization of PowerShell object.
            RunPowerShellCommand();
            return powerShell;
        }

        protected virtual void Trace(string scope, string msg)
        {

        }

        protected virtual void Error(string scope, string msg)
        {

        }

        private void Progress_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<ProgressRecord>)sender)[e.Index];
            // A value of -1 means no percentage was given, so those records are neither traced nor
            // printed.
            if (record.PercentComplete != -1)
            {
                Trace(scope: "Progress", msg: string.Format("{0}%", record.PercentComplete));
                Console.WriteLine(string.Format("Progress: {0}%", record.PercentComplete));
            }
        }

        private void Verbose_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<VerboseRecord>)sender)[e.Index];
            Trace(scope: "Verbose", msg: string.Format("{0}", record.Message));
        }

        private void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<ErrorRecord>)sender)[e.Index];
            // Uses the ErrorDetails text when present, otherwise the record's own string form,
            // followed by any recommended action.
            Error(scope: "Error", msg: string.Format("{0} {1}", record.ErrorDetails?.Message ?? record.ToString(), record.ErrorDetails?.RecommendedAction));
        }

        private void Warning_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<WarningRecord>)sender)[e.Index];
            Trace(scope: "Warning", msg: string.Format("{0}", record.Message));
        }

        private void Information_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<InformationRecord>)sender)[e.Index];
            Trace(scope: "Information", msg: string.Format("{0}", record.MessageData.ToString()));
        }

        private void Debug_DataAdded(object sender, DataAddedEventArgs e)
        {
            var record = ((PSDataCollection<DebugRecord>)sender)[e.Index];
            Trace(scope: "Debug", msg: string.Format("{0}", record.Message));
        }

        /// <summary>
        /// A non-empty psCommand is added as script text, while null runs whatever is already
        /// queued, as the constructor does. On any reported error the output is dropped, so an
        /// error and a run with no output both return an empty string. Otherwise each object goes
        /// on its own line, so two objects a and b give "a\r\nb\r\n" on Windows.
        /// </summary>
        public string RunPowerShellCommand(string psCommand = null)
        {
            string result = "";

            if (!string.IsNullOrEmpty(psCommand))
            {
                powerShell.Commands.AddCommand(new Command(psCommand, true));
            }
            // BeginInvoke followed at once by EndInvoke waits for the run to finish, so the call
            // is synchronous, and a terminating error is thrown from EndInvoke.
            var asyncResult = powerShell.BeginInvoke();
            results = powerShell.EndInvoke(asyncResult);

            if (powerShell.HadErrors)
            {
                // Clearing the commands makes the next call start with an empty pipeline instead
                // of rerunning this one.
                powerShell.Commands.Clear();
                return string.Empty;
            }
            foreach (PSObject item in results)
            {
                result += item.ToString() + Environment.NewLine;
                Trace("Result", item.ToString());
            }
            powerShell.Commands.Clear();
            return result;
        }
    }
}
