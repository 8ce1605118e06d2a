/*
 * Holds one firmware setting as deserialized from the JSON that the settings-list command prints,
 * and turns a wanted value into the string form the set command takes. Map does the
 * deserialization, and TryMakeSetValueOption checks that the setting can be written and builds
 * that string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.ClientManagement
{
    class CM_BiosSetting
    {
        public string Class { get; set; }
        public int? DisplayInUI { get; set; }
        public string InstanceName { get; set; }
        public int? IsReadOnly { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public int? RequiresPhysicalPresence { get; set; }
        public int? SecurityLevel { get; set; }
        public int? Sequence { get; set; }
        public string Value { get; set; }
        public IEnumerable<string> Elements { get; set; }
        public IEnumerable<string> PossibleValues { get; set; }

        public bool TryMakeSetValueOption(string value, out string setValueOption)
        {
            setValueOption = "";
            // A missing IsReadOnly counts as writable; any non-zero value refuses.
            if (IsReadOnly.HasValue)
            {
                if (IsReadOnly.Value != 0)
                {
                    return false;
                }
            }
            if (Class == "HPBIOS_BIOSString")
            {
                // String value does not need to be in possible values set.
                setValueOption = value;
                return true;
            }
            else if (Class == "HPBIOS_BIOSEnumeration")
            {
                // CM_Value needs to be in possible values set.
                if (PossibleValues == null)
                {
                    return false;
                }
                // Mark the value to be chosen by adding '*'
                setValueOption = string.Join(",", PossibleValues.Select(v => v == value ? string.Format("*{0}", value) : v));
                // For example, PossibleValues 100%, 80%, 50% with value 80% give "100%,*80%,50%".
                // A value that is not offered gets no '*', so the method returns false.
                return (setValueOption.Contains("*"));
            }
            // Any other class, including null, is refused.
            return false;
        }

        public static IEnumerable<CM_BiosSetting> Map(string cmResult)
        {
            // Null JSON values and properties with no matching member are skipped instead of
            // failing the parse.
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            return JsonConvert.DeserializeObject<IEnumerable<CM_BiosSetting>>(cmResult, jsonSettings);
        }
    }
}
