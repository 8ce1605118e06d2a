/*
 * Checks whether the firmware can be updated and then flashes the newest version. Get builds the
 * object with a fresh ClientManagement session, fills in the current and latest version and
 * whether an update is needed, and refuses when a setup password is set. Any exception there
 * becomes CanUpdate = false, with its message in Reason. FlashLatest takes that object, flashes
 * only if CanUpdate is true and records a failure the same way, so callers read Reason rather than
 * catch exceptions.
 */
using System;

namespace IXVEVO.ClientManagement
{
    public class BiosFirmwareUpdater
    {
        public bool RestartAfterFlash { get; set; } = true;
        public BiosInformation CurrentBios
        {
            get;
            set;
        }

        public BiosInformation LatestBios
        {
            get;
            set;
        }
        public bool NeedsUpdate
        {
            get;
            set;
        }

        public bool CanUpdate
        {
            get;
            set;
        }

        public string Reason
        {
            get;
            set;
        }

        /// <summary>
        /// Parameterless construction leaves Raw null, so ToString then returns null; only the
        /// internal constructor sets it.
        /// </summary>
        public class BiosInformation
        {
            public string Ver { get; set; }
            public string Date { get; set; }
            private string Raw { get; set; }

            public override string ToString()
            {
                return Raw;
            }
            public BiosInformation()
            {

            }
            internal BiosInformation(CM_BiosVersion bios)
            {
                this.Ver = bios.Ver;
                this.Date = bios.DateAsString;
                this.Raw = bios.ToString();
            }
        }

        public static BiosFirmwareUpdater Get()
        {
            BiosFirmwareUpdater biosUpdater = new BiosFirmwareUpdater();
            try
            {
                using (ClientManagement client = new ClientManagement())
                {
                    CM_BiosVersion currentBios = client.GetSetting<CM_BiosVersion>(ClientManagement.CM_Name.HPBiosVersion);
                    biosUpdater.CurrentBios = new BiosInformation(currentBios);
                    // CanUpdate does not depend on this value: it becomes true even when no newer
                    // version exists.
                    biosUpdater.NeedsUpdate = client.NeedBiosUpdate(out CM_BiosVersion latestBios);
                    biosUpdater.LatestBios = new BiosInformation(latestBios);
                    if (client.GetHPBIOSSetupPasswordIsSet())
                    {
                        throw new Exception("BIOS setup password is set. Cannot continue. You need to remove BIOS password " +
                            " prior to flashing using this tool."
                            );
                    }
                    biosUpdater.CanUpdate = true;
                    biosUpdater.Reason = "No problem found.";
                }
            }
            catch (Exception e)
            {
                // Properties filled before the exception keep their values, so CurrentBios can be
                // set while CanUpdate is false.
                biosUpdater.CanUpdate = false;
                biosUpdater.Reason = string.Format("{0}", e.Message);
            }
            return biosUpdater;
        }

        public static BiosFirmwareUpdater FlashLatest(BiosFirmwareUpdater biosUpdater)
        {
            using (ClientManagement client = new ClientManagement())
            {
                // The session is opened before this check, so even a refused call sets up
                // PowerShell and writes the DLL.
                if (!biosUpdater.CanUpdate)
                {
                    return biosUpdater;
                }
                try
                {
                    client.FlashLatest();
                    // The restart runs only when the flash returned without throwing.
                    if (biosUpdater.RestartAfterFlash)
                    {
                        System.Diagnostics.Process.Start("shutdown.exe", "-r -t 5");
                    }
                }
                catch (Exception e)
                {
                    biosUpdater.CanUpdate = false;
                    biosUpdater.Reason = e.Message;
                }
                return biosUpdater;
            }
        }

    }
}
