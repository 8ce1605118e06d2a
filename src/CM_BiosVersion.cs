using System;
using System.Text.RegularExpressions;

namespace IXVEVO.ClientManagement
{
    /// <summary>
    /// A BIOS version, read from the setting value ("S70 Ver. 01.07.00 12/14/2020") or from one
    /// Get-HPBIOSUpdates record ("@{Ver=01.08.00; Date=2021-02-01; Bin=S70_010800.bin}"). Ordered
    /// by the version's numbers.
    /// </summary>
    class CM_BiosVersion : IClientManagementSetting, IComparable<CM_BiosVersion>
    {
        public string PropertyName { get; } = "System BIOS Version";
        public string Ver { get; set; }
        public string DateAsString { get; set; }
        private string Raw { get; set; }

        /// <summary>
        /// Throws FormatException when the text holds no version, such as the empty output of a
        /// failed command.
        /// </summary>
        public IClientManagementSetting Populate(string clientManagementResult)
        {
            Raw = clientManagementResult.Trim();
            var ver = Regex.Match(Raw, @"\d+(\.\d+)+");
            if (!ver.Success)
            {
                throw new FormatException(string.Format("No BIOS version in '{0}'", Raw));
            }
            Ver = ver.Value;
            // 12/14/2020 in a setting value, 2021-02-01 in an update record.
            var date = Regex.Match(Raw, @"\d+[/-]\d+[/-]\d+");
            DateAsString = date.Success ? date.Value : null;
            return this;
        }

        public int CompareTo(CM_BiosVersion other)
        {
            // Compared as numbers, so 01.10.00 is above 01.09.00.
            return other == null ? 1 : new Version(Ver).CompareTo(new Version(other.Ver));
        }

        public override string ToString()
        {
            return Raw;
        }
    }
}
