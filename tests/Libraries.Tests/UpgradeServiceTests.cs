/*
 * Runs the upgrade service's private static steps by reflection against the stub server used by
 * the metrics intake helpers: the feed check, the cached-installer lookup, download checksum
 * verification, installer log parsing and the installed-version report. The constructor points
 * metrics at the server and stores the feed URL and a rollout ID through SetSetting, and tests add
 * their own settings. Dispose deletes every value the tests set from the registry key, along with
 * the temporary download file, so each test starts from the same state. Tests that inspect the
 * controller's static metric field clear or seed it first, because the calls under test record
 * their stage results there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;
using Microsoft.Win32;
using UpgradeService;
using Xunit;
using static Libraries.Tests.MetricsIntake;

namespace Libraries.Tests
{
    public class UpgradeServiceTests : IDisposable
    {
        /// <summary>
        /// Root that the cached-installer lookup is tested against; each test makes its own random
        /// subfolder here and deletes it afterwards.
        /// </summary>
        static readonly string Installers = Path.Combine(Path.GetTempPath(), "BoxForOfficeInstallers");
        /// <summary>
        /// GetTempFileName creates an empty file, and xUnit builds a new instance for each test, so
        /// every test gets its own download path.
        /// </summary>
        readonly string download = Path.GetTempFileName();

        public UpgradeServiceTests()
        {
            PointMetricsAtServer();
            SetSetting("AutoUpgradesURL", Server + "/upgrades/feed");
            // With this ID the gate test expects a feed rollout of 100 to admit the upgrade and a
            // rollout of 10 to hold it back.
            SetSetting("RolloutID", "50");
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office", true))
            {
                // Passing false makes a missing value a no-op, so disposal works whichever
                // settings the test actually wrote.
                key.DeleteValue("AutoUpgradesDisabled", false);
                key.DeleteValue("AutoUpgradesURL", false);
                key.DeleteValue("RolloutID", false);
                key.DeleteValue("Version", false);
            }
            File.Delete(download);
        }

        /// <summary>
        /// Finds a public or non-public static method by name and invokes it without an instance; a
        /// missing name fails with a null reference and an overloaded name makes GetMethod throw.
        /// </summary>
        static object Call(Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Handle on the controller's private static metric, used both to reset it before a call
        /// and to read what the call recorded.
        /// </summary>
        static FieldInfo MetricField => typeof(AutoUpgradeController).GetField("autoUpgradeMetric", BindingFlags.NonPublic | BindingFlags.Static);

        // U2: a newer version inside the rollout gate goes on to the download; anything else is no upgrade.
        [Theory]
        [InlineData("9.0.0.0", 100, false, true)]
        [InlineData("current", 100, false, false)]
        [InlineData("9.0.0.0", 10, false, false)]
        [InlineData("9.0.0.0", 100, true, false)]
        public void CheckForUpgradesFollowsFeedGateAndSwitch(string version, int rollout, bool disabled, bool fetches)
        {
            // The "current" case puts the running assembly's own version in the feed, so the feed
            // offers nothing newer.
            version = version == "current" ? typeof(AutoUpgradeController).Assembly.GetName().Version.ToString() : version;
            // The PUT replaces the stub's feed with a single default track, whose version and
            // rollout come from the test case.
            new WebClient().UploadString(Server + "/admin/upgrades/feed", "PUT", "{\"tracks\": {\"default\": {\"version\": \"" + version + "\", \"roullout\": " + rollout +
                ", \"check_sum\": \"0\", \"download_url\": \"" + Server + "/upgrades/files/none.zip\", \"custom_metadata\": {\"install_executable\": \"none.exe\"}}}}");
            SetSetting("AutoUpgradesDisabled", disabled.ToString());
            // Clearing the metric ensures the second assertion sees only what this call records.
            MetricField.SetValue(null, null);

            // The result is compared by its name, and "None" means no upgrade goes ahead.
            string result = Call(typeof(AutoUpgradeController), "CheckForUpgrades").ToString();

            Assert.Equal(fetches, result != "None");
            // When the metric stays null the null-conditional gives null, which is not PASSED, so
            // the no-upgrade cases also hold when nothing was recorded.
            Assert.Equal(fetches, (MetricField.GetValue(null) as AutoUpgradeMetric)?.Versions_Check == UpgradeStageStatus.PASSED);
        }

        // U3: a previously downloaded zip is reused only when its SHA1 is the feed's checksum.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CachedInstallerIsFoundByChecksum(bool sameChecksum)
        {
            // The zip sits one level below Installers, so it is only found if the lookup searches
            // subfolders.
            string folder = Path.Combine(Installers, Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "cached-test.exe.zip");
            File.WriteAllText(zip, "abc");
            try
            {
                // The two checksums differ only in their last character; the test expects the
                // first to match the SHA1 of the "abc" written above and the second not to.
                string checksum = sameChecksum ? "a9993e364706816aba3e25717850c26c9cd0d89d" : "a9993e364706816aba3e25717850c26c9cd0d89e";
                // The lookup is expected to return the full path of the matching zip, or null when
                // the checksum differs.
                Assert.Equal(sameChecksum ? zip : null, Call(typeof(AutoUpgradeController), "FindCachedUpgrade", "cached-test.exe.zip", checksum));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ChecksumMismatchIsRetried()
        {
            // A fresh metric object gives VerifyDownloadedFile somewhere to write, so Details can
            // be read back afterwards.
            MetricField.SetValue(null, new AutoUpgradeMetric());
            File.WriteAllText(download, "abc");

            // A checksum mismatch is expected to come back as Retry rather than a final failure,
            // with the reason recorded in the metric's Details.
            Assert.Equal("Retry", Call(typeof(AutoUpgradeController), "VerifyDownloadedFile", download, "a9993e364706816aba3e25717850c26c9cd0d89e").ToString());
            Assert.Equal("SHA1 verification failed", ((AutoUpgradeMetric)MetricField.GetValue(null)).Details);
        }

        /// <summary>
        /// Log reader stub that returns the same fixed lines for any path, so the manager parses
        /// test text without touching a file.
        /// </summary>
        class Lines : InstallerLogsManager.ILogReader
        {
            public string[] Log;
            public IEnumerable<string> ReadLines(string path) => Log;
        }

        // U3: the installer's verbose log gives the exit code, the failed actions and the installation type.
        [Theory]
        [InlineData("Action ended 10:00:02: InstallFinalize. Return value 3.")]
        [InlineData("アクションが終了しました 10:00:02: InstallFinalize。戻り値 3。")]
        public void InstallerLogIsParsed(string failedLine)
        {
            // One action ending with return value 1, the case's failing action ending with 3, a
            // reconfiguration line, and the engine's final exit code line.
            var manager = new InstallerLogsManager(new Lines { Log = new[] {
                "Action ended 10:00:01: CostFinalize. Return value 1.",
                failedLine,
                "MSI (s) (A4:B8) [10:00:03:120]: Windows Installer reconfigured the product. Product Name: Box for Office.",
                "MSI (s) (A4:B8) [10:00:03:125]: MainEngineThread is returning 1603" } });

            Assert.Equal(1603, manager.ReadExitCodeFromLogs());
            // Only the action that ended with 3 is listed, and CostFinalize, which ended with 1,
            // is left out; the second case expects the same result from localized Japanese log
            // text.
            Assert.Equal(new[] { "InstallFinalize" }, manager.GetListOfFailedActionsFromLogs());
            Assert.Equal(PreviousInstallationInfo.InstallationType.Reconfiguration, manager.GetInstallationTypeFromLogs());
        }

        // U4: a registry version other than the running one is reported to the metrics intake.
        [Fact]
        public void InstalledVersionMismatchIsReported()
        {
            SetSetting("Version", "0.9.1.4");
            // The checker type is not public, so it is looked up by its full name in the
            // controller's assembly.
            var checker = typeof(AutoUpgradeController).Assembly.GetType("UpgradeService.InstalledVersionChecker");
            Call(checker, "CheckInstallationAndSendMetrics", new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.AutoUpgrade), "1.0.0.0");

            // WaitFor polls the intake for a record carrying the mismatched version; if none
            // arrives the null-conditional yields null and the assertion fails instead of
            // throwing.
            Assert.Equal("VersionMismatchRegistry", (string)WaitFor("gen204_json_record", "0.9.1.4")?[0]["event_type"]);
        }
    }
}
