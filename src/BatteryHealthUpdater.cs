/*
 * Switches one battery-related firmware setting to a preset and then restarts the machine.
 * SetOption looks the preset up in a static table and asks a ClientManagement session for the
 * current state of the three battery settings. It writes each target value against that list and
 * only then starts a restart five seconds out. The session is opened and disposed within the one
 * call, so nothing is shared between calls.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace IXVEVO.ClientManagement
{
    public static class BatteryHealthUpdater
    {
        public enum Options
        {
            EnableAdaptiveBatteryOptimizer,
            SetBatteryCareFunctionTo80,
            LetHPManageMyBatteryCharging,
            MaximizeMyBatteryHealth
        };

        /// <summary>
        /// Each preset maps to exactly one setting and value. An integer cast to Options outside
        /// the four defined presets makes the indexer in SetOption throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<Options, Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>> biosOptions = new Dictionary<Options, Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>>()
        {
            {
                Options.EnableAdaptiveBatteryOptimizer,
                new Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>() {
                    { ClientManagement.CM_Name.AdaptiveBatteryOptimizer, ClientManagement.CM_Value.Enable }
                }
            },
            {
                Options.LetHPManageMyBatteryCharging,
                new Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>() {
                    { ClientManagement.CM_Name.BatteryHealthManager, ClientManagement.CM_Value.LetHPManageMyBatteryCharging }
                }
            },
            {
                Options.MaximizeMyBatteryHealth,
                new Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>() {
                    { ClientManagement.CM_Name.BatteryHealthManager, ClientManagement.CM_Value.MaximizeMyBatteryHealth }
                }
            },
            {
                Options.SetBatteryCareFunctionTo80,
                new Dictionary<ClientManagement.CM_Name, ClientManagement.CM_Value>() {
                    { ClientManagement.CM_Name.BatteryCareFunction, ClientManagement.CM_Value.EightyPercent }
                }
            }
        };

        public static void SetOption(Options option)
        {
            using (ClientManagement client = new ClientManagement())
            {
                // Narrows the full settings list to these three, so SetSetting can only find its
                // target among them.
                var batterySettings = new List<ClientManagement.CM_Name>() {
                    ClientManagement.CM_Name.AdaptiveBatteryOptimizer,
                    ClientManagement.CM_Name.BatteryCareFunction,
                    ClientManagement.CM_Name.BatteryHealthManager
                };
                var candidates = client.GetHPBIOSSettingsList(batterySettings);
                foreach (var kv in biosOptions[option])
                {
                    // SetSetting throws when the setting is absent, read-only or does not offer
                    // the value, and the exception leaves the method before the restart.
                    client.SetSetting(candidates, kv);
                }
                Process.Start("shutdown.exe", "-r -t 5");
            }
        }

    }
}
