/*
 * These tests exercise BiosFirmwareUpdater, BatteryHealthUpdater and CM_Trace against the stubs
 * folder. Each test copies stubs/bios.json, optionally edited, to a temp file named through
 * IXVEVO_BIOS_FILE, and restarts are read back from a log named through IXVEVO_RESTART_LOG. The
 * static constructor puts the stubs folder first on PATH once. The instance constructor sets both
 * variables before each test, and Dispose deletes both files afterwards. Assertions parse the BIOS
 * file again to see what the library wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.ClientManagement.Tests
{
    /// <summary>
    /// Runs the jobs on the stand-ins in stubs/: a BIOS file that each test writes, and the restart
    /// stand-in's log. One class, so that the tests, which set the process's environment, run one
    /// at a time.
    /// </summary>
    public class ClientManagementTests : IDisposable
    {
        /// <summary>
        /// The path goes four parent steps up from AppContext.BaseDirectory, and GetFullPath
        /// collapses the ".." parts into one absolute folder.
        /// </summary>
        private static readonly string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// GetTempFileName creates an empty file at once, so the BIOS file exists even before
        /// WriteBios fills it.
        /// </summary>
        private readonly string biosFile = Path.GetTempFileName();
        /// <summary>
        /// Only a name is made here: the file does not exist until a restart is logged, and
        /// Restarts relies on that to tell no restart from some.
        /// </summary>
        private readonly string restartLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// A static constructor runs once per process, so PATH gains the stubs folder a single time
        /// however many tests run.
        /// </summary>
        static ClientManagementTests()
        {
            // Process.Start("shutdown.exe", ...) finds the stand-in first.
            Environment.SetEnvironmentVariable("PATH", string.Format("{0}:{1}", stubs, Environment.GetEnvironmentVariable("PATH")));
        }

        public ClientManagementTests()
        {
            // These are set per instance because xUnit builds a new class instance for each test,
            // so every test points the library at its own pair of files.
            Environment.SetEnvironmentVariable("IXVEVO_BIOS_FILE", biosFile);
            Environment.SetEnvironmentVariable("IXVEVO_RESTART_LOG", restartLog);
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, which covers a test that deleted
            // biosFile itself or never caused a restart.
            File.Delete(biosFile);
            File.Delete(restartLog);
        }

        /// <summary>
        /// Writes the sample BIOS, changed by edit, as the stand-in BIOS.
        /// </summary>
        private void WriteBios(Action<JObject> edit = null)
        {
            // The sample is read fresh on each call, so one call's edits never carry into the
            // next.
            var bios = JObject.Parse(File.ReadAllText(Path.Combine(stubs, "bios.json")));
            // The edit changes the parsed object in place; a null edit writes the sample
            // unchanged.
            edit?.Invoke(bios);
            File.WriteAllText(biosFile, bios.ToString());
        }

        private string BiosValue(string name)
        {
            // First throws InvalidOperationException when no setting has that name.
            return (string)JObject.Parse(File.ReadAllText(biosFile))["Settings"].First(s => (string)s["Name"] == name)["Value"];
        }

        /// <summary>
        /// The restarts started so far. The stand-in runs apart from this process, so it is given
        /// waitMs to write.
        /// </summary>
        private string[] Restarts(int waitMs)
        {
            // The loop polls every 50 ms until the log ends with a newline or waitMs passes; with
            // waitMs 1000 that is at most 20 sleeps.
            for (int waited = 0; waited < waitMs && !(File.Exists(restartLog) && File.ReadAllText(restartLog).EndsWith("\n")); waited += 50)
            {
                Thread.Sleep(50);
            }
            return File.Exists(restartLog) ? File.ReadAllLines(restartLog) : new string[0];
        }

        [Fact]
        public void Get_ReportsCurrentAndNewestBios()
        {
            WriteBios();
            var updater = BiosFirmwareUpdater.Get();
            Assert.Equal("S70 Ver. 01.07.00 12/14/2020", updater.CurrentBios.ToString());
            Assert.Equal("01.07.00", updater.CurrentBios.Ver);
            Assert.Equal("12/14/2020", updater.CurrentBios.Date);
            Assert.Equal("01.10.00", updater.LatestBios.Ver);
            Assert.Equal("2021-09-20", updater.LatestBios.Date);
            Assert.True(updater.NeedsUpdate);
            // The second argument prints Reason if the assertion fails.
            Assert.True(updater.CanUpdate, updater.Reason);
            Assert.Equal("No problem found.", updater.Reason);
        }

        [Fact]
        public void Get_PicksNewestUpdateByNumberNotByOrder()
        {
            // The versions are listed out of order, and text order would rank 1.9.0 highest, while
            // the numeric comparison in CM_BiosVersion picks 1.10.0.
            WriteBios(b => b["Updates"] = new JArray(
                new JObject { ["Ver"] = "1.2.0", ["Date"] = "2021-01-01", ["Bin"] = "a.bin" },
                new JObject { ["Ver"] = "1.10.0", ["Date"] = "2021-03-01", ["Bin"] = "b.bin" },
                new JObject { ["Ver"] = "1.9.0", ["Date"] = "2021-02-01", ["Bin"] = "c.bin" }));
            Assert.Equal("1.10.0", BiosFirmwareUpdater.Get().LatestBios.Ver);
        }

        [Fact]
        public void Get_WithSetupPassword_CannotUpdateButShowsVersions()
        {
            WriteBios(b => b["SetupPasswordIsSet"] = true);
            var updater = BiosFirmwareUpdater.Get();
            Assert.False(updater.CanUpdate);
            Assert.Contains("setup password is set", updater.Reason);
            Assert.Equal("01.07.00", updater.CurrentBios.Ver);
            Assert.Equal("01.10.00", updater.LatestBios.Ver);
        }

        [Fact]
        public void FlashLatest_FlashesNewestThenRestarts()
        {
            WriteBios();
            var updater = BiosFirmwareUpdater.FlashLatest(BiosFirmwareUpdater.Get());
            Assert.True(updater.CanUpdate, updater.Reason);
            Assert.Equal("S70 Ver. 01.10.00 2021-09-20", BiosValue("System BIOS Version"));
            // The test waits up to ten seconds for one logged line: -r asks shutdown.exe to
            // restart and -t 5 to wait five seconds.
            Assert.Equal(new[] { "-r -t 5" }, Restarts(10000));
            // A fresh Get reads the flashed value, so the current BIOS now equals the newest.
            Assert.False(BiosFirmwareUpdater.Get().NeedsUpdate);
        }

        [Fact]
        public void FlashLatest_NoRestartWhenToldNotOrFlashFails_NoFlashWhenCannotUpdate()
        {
            WriteBios();
            var updater = BiosFirmwareUpdater.Get();
            // The absence of a restart here is checked only at the end, by the one empty-log
            // assertion that covers all three cases.
            updater.RestartAfterFlash = false;
            BiosFirmwareUpdater.FlashLatest(updater);
            Assert.Equal("S70 Ver. 01.10.00 2021-09-20", BiosValue("System BIOS Version"));

            // Rewriting the file resets the version to 01.07.00, so an unchanged value afterwards
            // shows that no flash happened.
            WriteBios(b => b["SetupPasswordIsSet"] = true);
            BiosFirmwareUpdater.FlashLatest(BiosFirmwareUpdater.Get());
            Assert.Equal("S70 Ver. 01.07.00 12/14/2020", BiosValue("System BIOS Version"));

            // The BIOS cannot be read when flashing: the failure is reported.
            WriteBios();
            updater = BiosFirmwareUpdater.Get();
            // Deleting the file after Get lets the earlier check pass but makes the flash itself
            // fail.
            File.Delete(biosFile);
            BiosFirmwareUpdater.FlashLatest(updater);
            Assert.False(updater.CanUpdate);
            Assert.StartsWith("Get-hpbiosupdates -flash failed with error:", updater.Reason);
            // No restart is expected here, so one second is enough time for a late one to appear.
            Assert.Empty(Restarts(1000));
        }

        [Fact]
        public void SetOption_WritesSettingThenRestarts()
        {
            WriteBios();
            BatteryHealthUpdater.SetOption(BatteryHealthUpdater.Options.MaximizeMyBatteryHealth);
            Assert.Equal("Maximize my battery health", BiosValue("Battery Health Manager"));
            Assert.Equal(new[] { "-r -t 5" }, Restarts(10000));
        }

        [Fact]
        public void SetOption_ReadOnlyOrMissingSetting_ThrowsWithoutRestart()
        {
            // This marks the setting read-only, and its value must then stay Disable.
            WriteBios(b => b["Settings"].First(s => (string)s["Name"] == "Adaptive Battery Optimizer")["IsReadOnly"] = 1);
            var e = Assert.Throws<Exception>(() => BatteryHealthUpdater.SetOption(BatteryHealthUpdater.Options.EnableAdaptiveBatteryOptimizer));
            Assert.Equal("Failed to update Adaptive Battery Optimizer to Enable", e.Message);
            Assert.Equal("Disable", BiosValue("Adaptive Battery Optimizer"));

            // Remove drops the setting from the Settings array before the file is written.
            WriteBios(b => b["Settings"].First(s => (string)s["Name"] == "Battery Care Function").Remove());
            e = Assert.Throws<Exception>(() => BatteryHealthUpdater.SetOption(BatteryHealthUpdater.Options.SetBatteryCareFunctionTo80));
            Assert.Equal("Did not find Battery Care Function Bios setting", e.Message);
            // This covers both failures: neither of them may start a restart.
            Assert.Empty(Restarts(1000));
        }

        [Fact]
        public void Trace_ToString_IsFixedWidthColumns()
        {
            // Whatever precedes TRACE must take at least 21 characters. From TRACE on, each field
            // is padded to 15 characters except the fourth, which takes 30, and the last is not
            // padded.
            var line = new CM_Trace("Get", "-verbose", "BIOS", "done").ToString();
            var level = line.IndexOf("TRACE");
            Assert.True(level >= 21, line);
            Assert.Equal(string.Format("{0} {1} {2} {3} {4}", "TRACE".PadRight(15), "Get".PadRight(15), "-verbose".PadRight(15), "BIOS".PadRight(30), "done"),
                line.Substring(level));
        }
    }
}
