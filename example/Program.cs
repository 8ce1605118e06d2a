/*
 * Runs one library action chosen by the first argument. "battery" parses the second argument as an
 * Options name, sets that option and stops. "flash" flashes the newest BIOS. Any other word prints
 * the current BIOS, the newest BIOS and whether an update is needed.
 */
using System;

namespace IXVEVO.ClientManagement
{
    /// <summary>
    /// The shortest caller of the library: check, flash, or battery OPTION.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "battery")
            {
                BatteryHealthUpdater.SetOption(Enum.Parse<BatteryHealthUpdater.Options>(args[1]));
                return;
            }
            var updater = BiosFirmwareUpdater.Get();
            if (args[0] == "flash")
            {
                BiosFirmwareUpdater.FlashLatest(updater);
            }
            else
            {
                Console.WriteLine(string.Format("CurrentBios: {0}", updater.CurrentBios));
                Console.WriteLine(string.Format("LatestBios: {0}", updater.LatestBios));
                Console.WriteLine(string.Format("NeedsUpdate: {0}", updater.NeedsUpdate));
            }
            // This is printed after a flash as well, so a failed flash shows its reason here.
            Console.WriteLine(string.Format("CanUpdate: {0}", updater.CanUpdate));
            Console.WriteLine(string.Format("Reason: {0}", updater.Reason));
        }
    }
}
