/*
 * Drives the firmware PowerShell modules to read and write battery and firmware settings and to
 * flash. Enum values become the exact setting names and value strings through two lookup tables.
 * Each public method runs one cmdlet through the inherited RunPowerShellCommand and parses its
 * text output. The base constructor imports the listed modules before this constructor's body
 * writes the dfmbios DLL, and Dispose deletes the DLL before closing the PowerShell session.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.ClientManagement
{
    class ClientManagement : PowerShellManagementObject
    {
        /// <summary>
        /// Read by the base constructor. The override's initializer runs before that constructor,
        /// so the list is already filled when the modules are imported, in this order.
        /// </summary>
        protected override List<string> powerShellModules { get; set; } = new List<string>() {
            "IXVEVO.Private",
            "IXVEVO.Firmware.Defs",
            "IXVEVO.Firmware",
            "IXVEVO.Softpaq",
            "IXVEVO.Utility",
            "IXVEVO.ClientManagement"
        };
        public enum CM_Name
        {
            BatteryHealthManager,
            AdaptiveBatteryOptimizer,
            BatteryCareFunction,
            HPBiosVersion,
            HPBatterySerialNumber
        }

        public enum CM_Value
        {
            Enable,
            Disable,
            MaximizeMyBatteryHealth,
            LetHPManageMyBatteryCharging,
            MaximizeMyBatteryDuration,
            OneHundredPercent,
            EightyPercent,
            FiftyPercent
        }

        /// <summary>
        /// Every CM_Name has an entry, so lookups by a defined enum value never miss.
        /// </summary>
        private Dictionary<CM_Name, string> biosSettingsName = new Dictionary<CM_Name, string>() {
            { CM_Name.AdaptiveBatteryOptimizer, "Adaptive Battery Optimizer" },
            { CM_Name.BatteryCareFunction, "Battery Care Function" },
            { CM_Name.BatteryHealthManager, "Battery Health Manager" },
            { CM_Name.HPBiosVersion,  "System BIOS Version" },
            { CM_Name.HPBatterySerialNumber, "Primary Battery Serial Number"}
        };

        /// <summary>
        /// These strings must match the offered values exactly, since TryMakeSetValueOption
        /// compares them with ordinal string equality.
        /// </summary>
        private Dictionary<CM_Value, string> biosSettingsValue = new Dictionary<CM_Value, string>() {
            { CM_Value.Disable, "Disable" },
            { CM_Value.Enable, "Enable" },
            { CM_Value.MaximizeMyBatteryHealth, "Maximize my battery health" },
            { CM_Value.LetHPManageMyBatteryCharging, "Let IXVEVO manage my battery charging" },
            { CM_Value.MaximizeMyBatteryDuration, "Maximize my battery duration" },
            { CM_Value.OneHundredPercent, "100%" },
            { CM_Value.EightyPercent, "80%" },
            { CM_Value.FiftyPercent, "50%" }
        };


        private DfmbiosLoader dfmBiosLoader;//prevent garbage collected

        public ClientManagement()
        {
            dfmBiosLoader = new DfmbiosLoader();
        }

        /// <summary>
        /// The DLL is removed before the session closes, and base.Dispose is still reached when the
        /// loader is null.
        /// </summary>
        public override void Dispose()
        {
            if (dfmBiosLoader != null)
            {
                dfmBiosLoader.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// Doubles single quotes for a PowerShell single-quoted literal, so it's becomes it''s.
        /// Null stays null and is formatted as an empty string.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Always fetches the full list. A requested name with no matching setting is skipped, and
        /// for duplicate names only the first match is kept.
        /// </summary>
        public List<CM_BiosSetting> GetHPBIOSSettingsList(List<CM_Name> settingsSet = null)
        {
            var allSettings = CM_BiosSetting.Map(RunPowerShellCommand("Get-HPBIOSSettingsList -format json -verbose")).ToList();
            if (settingsSet == null)
            {
                return allSettings;
            }
            var useSettings = new List<CM_BiosSetting>();
            foreach (var value in settingsSet)
            {
                var name = biosSettingsName[value];
                var setting = allSettings.Where(l => l.Name.Equals(name)).FirstOrDefault();
                if (setting != null)
                {
                    useSettings.Add(setting);
                }
            }
            return useSettings;
        }
        public IEnumerable<CM_BiosVersion> GetHPBIOSUpdates()
        {
            string results = RunPowerShellCommand("Get-HPBIOSUpdates -verbose");
            List<CM_BiosVersion> versions = new List<CM_BiosVersion>();
            // Each non-empty output line becomes one CM_BiosVersion, so the cmdlet must print one
            // version per line.
            foreach (var result in results.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                CM_BiosVersion version = new CM_BiosVersion();
                version.Populate(result);
                versions.Add(version);
            }
            return versions.OrderByDescending(v => v.Ver);
        }

        /// <summary>
        /// Runs the updates cmdlet twice: once to list versions for the out value, and once with
        /// -Check, whose result is inverted, so true comes back when the check prints False. Empty
        /// output, as returned after errors, makes Convert.ToBoolean throw a FormatException.
        /// </summary>
        public bool NeedBiosUpdate(out CM_BiosVersion latestBiosVersion)
        {
            var versions = GetHPBIOSUpdates().ToList();
            latestBiosVersion = versions.Max();
            return (!Convert.ToBoolean(RunPowerShellCommand("Get-HPBIOSUpdates -Check -verbose")));
        }

        public void FlashLatest()
        {
            // Suspends BitLocker and skips the confirmation prompt. An error stops the flash and is
            // thrown, as RunPowerShellCommand would turn it into empty output.
            var psCommand = "try { Get-hpbiosupdates -flash -bitlocker suspend -yes -verbose -ErrorAction Stop } catch { throw }";
            try
            {
                RunPowerShellCommand(psCommand);
            }
            catch (Exception e)
            {
                // Rethrown so that the caller reports the failure and does not restart.
                throw new Exception(string.Format("Get-hpbiosupdates -flash failed with error: {0}", e.Message));
            }
        }
        /// <summary>
        /// Returns the cmdlet's printed Boolean. A failed command gives empty text and the
        /// conversion then throws, which Get in the updater turns into CanUpdate = false.
        /// </summary>
        public bool GetHPBIOSSetupPasswordIsSet()
        {
            var psCommand = "Get-HPBIOSSetupPasswordIsSet -verbose";
            return Convert.ToBoolean(RunPowerShellCommand(psCommand));
        }

        /// <summary>
        /// Returns the raw output, including its trailing newline. An exception from the run is
        /// rewrapped with the command text and keeps only the inner message.
        /// </summary>
        public string GetSetting(string name)
        {
            try
            {
                string cmd = string.Format("Get-HPBIOSSettingValue '{0}' -verbose", EscapeSingleQuoted(name));
                return RunPowerShellCommand(cmd);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Get-HPBIOSSettingValue '{0}' -verbose failed with error: {1}",
                    name, e.Message));
            }
        }

        /// <summary>
        /// The name sent to the cmdlet comes from T's PropertyName, and setting appears only in the
        /// error text. Populate parses the output, and its result is cast back to T.
        /// </summary>
        public T GetSetting<T>(CM_Name setting)
            where T : IClientManagementSetting, new()
        {
            string clientManagementResult = "";
            try
            {
                T csResult = new T();
                clientManagementResult = GetSetting(csResult.PropertyName);
                return (T)csResult.Populate(clientManagementResult);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to create {0} from {1}: {2}", setting, clientManagementResult, e.Message));
            }
        }

        /// <summary>
        /// Resolves the enum pair to a name and value, finds the named setting among candidates,
        /// builds the value string and writes it. Each step that fails throws with the setting and
        /// value named.
        /// </summary>
        public void SetSetting(List<CM_BiosSetting> candidates, KeyValuePair<CM_Name, CM_Value> kv)
        {
            var settingName = biosSettingsName[kv.Key];
            var settingValue = biosSettingsValue[kv.Value];
            var setting = candidates.Where(c => c.Name.Equals(settingName)).FirstOrDefault();
            if (setting == null)
            {
                throw new Exception(string.Format("Did not find {0} Bios setting", settingName));
            }
            if (setting.TryMakeSetValueOption(settingValue, out string selectedValues) == false)
            {
                throw new Exception(string.Format("Failed to update {0} to {1}", settingName, settingValue));
            }
            try
            {
                RunPowerShellCommand(string.Format("Set-HPBIOSSettingValue -Name '{0}' -Value '{1}' -verbose", EscapeSingleQuoted(setting.Name), EscapeSingleQuoted(selectedValues)));
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to set {0} to {1}: {2}", settingName, settingValue, e.Message));
            }
        }

    }
}
