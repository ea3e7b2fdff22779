/*
 * Runs a timer-driven self-upgrade loop: each tick checks a registry switch, fetches a JSON
 * description of upgrade tracks, picks a track, and compares its version with the running
 * assembly. It also checks a per-machine rollout number against the track's canary value. An
 * eligible upgrade is taken from a cached earlier download or fetched into a freshly created,
 * access-restricted random folder. It is then checked against its SHA1 checksum, unzipped, checked
 * for an embedded signature and started silently. Every stage writes its status into the shared
 * static autoUpgradeMetric, which the timer callback sends whenever the check returns a result
 * other than None. That result also sets the next due time: a one-minute retry for at most four
 * consecutive Retry results, otherwise a randomized interval of five to six hours.
 */
namespace UpgradeService
{
    using Box.FileSharing;
    using Box.FileSharing.Providers.V2;
    using CalvaVan;
    using CalvaVan.Reporter;
    using CalvaVan.Reporter.DeviceId;
    using CalvaVan.Reporter.Metrics;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using WinVerifyTrustHelper;
    public class AutoUpgradeController
    {
        #region members
        private const string AutoUpgradeURL = "https://updates.example/autoupdate4.json";
        private const int DirectoryCreationRetryCount = 3;
        /// <summary>
        /// Counts consecutive Retry reschedules; ScheduleNextUpdate raises it on Retry and zeroes
        /// it on Reset, and the timer callback stops retrying once it reaches MaxUpgradeAttempts.
        /// </summary>
        private static int _attempts = 0;
        private static Timer _checkForUpgradesTimer;
        /// <summary>
        /// Recreated at the start of each enabled check and filled in stage by stage by the
        /// download, verification, extraction and install methods; it stays null until the first
        /// enabled check.
        /// </summary>
        private static AutoUpgradeMetric autoUpgradeMetric;
        private static CalvaVan.Reporter.MetricsService metricsService;
        /// <summary>
        /// Top-level random folder under BFOInstallersFolder for the current download;
        /// RemoveOldUpgrades deletes every sibling folder but this one.
        /// </summary>
        private static string _mainDownloadFolder;
        private static InstallerLogsManager installerLogsManager = new InstallerLogsManager();
        /// <summary>
        /// Installer started by RunInstaller; a later check reports Failure while it is still
        /// running, and the timer callback waits on it after a Success.
        /// </summary>
        private static Process upgradeProcess = null;
        /// <summary>
        /// Four hours in milliseconds, 14,400,000, the form Process.WaitForExit takes.
        /// </summary>
        private static readonly int WaitForUpgradeProcessToExit = (int)TimeSpan.FromHours(4).TotalMilliseconds;
        /// <summary>
        /// Root for all downloaded installers, in the temp folder of the account running the
        /// service; cached copies are searched for and stale folders removed only below it.
        /// </summary>
        private static readonly String BFOInstallersFolder = Path.Combine(Path.GetTempPath(), "BoxForOfficeInstallers");
        /// <summary>
        /// Rollout ids are kept in the range 1 to 100; -1 is what GetRolloutId returns when reading
        /// or creating the value throws.
        /// </summary>
        private const int invalidRolloutId = -1;
        private const int minRolloutId = 1;
        private const int maxRolloutId = 100;
        #endregion
        private const String appName = "Box for Office Upgrade Service";

        /// <summary>
        /// Built on every use from the assembly version, the OS version and the machine-level
        /// PROCESSOR_ARCHITECTURE variable, and sent with both the manifest request and the
        /// installer download.
        /// </summary>
        private static String UserAgent
        {
            get { return $"Box for Office/{GetBoxForOfficeVersion()} ({appName});Windows/{Environment.OSVersion.Version};{Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine)}"; }
        }

        /// <summary>
        /// Outcome of one check: None means disabled or nothing newer to install and sends no
        /// metric; Success means the installer was started; Failure is reported but scheduled like
        /// a normal pass; Retry asks for a one-minute retry.
        /// </summary>
        private enum UpgradeResult
        {
            None,
            Success,
            Failure,
            Retry
        }

        private const int MaxUpgradeAttempts = 4;
        private const string AutoUpgradeTrackRegistryKyName = "AutoUpgradeTrack";
        private const String BoxForOfficeRegistryFolder = @"Software\Box\Box for Office";
	    private const String RolloutIdKeyName = @"RolloutID";
	    /// <summary>
	    /// Entry point: logs the version, runs the device id check and starts the timer, whose
	    /// first tick comes five seconds later and whose period is the randomized default interval.
	    /// </summary>
	    public static void Run()
        {
            Logging.Log(String.Format("Addin version {0}", GetBoxForOfficeVersion()), Logging.LogLevel.Info);

            CheckDeviceId();

            TimeSpan initTimer = TimeSpan.FromSeconds(5);
            TimeSpan timerInterval = GetTimerDefaultInterval();

            _checkForUpgradesTimer = new Timer(CheckForUpgradesTimer_Elapsed, null, initTimer, timerInterval);
        }

        public enum ScheduleTimerType
        {
            Retry,
            Reset,
            Delay
        }

        /// <summary>
        /// The timer is pushed a day ahead first so it does not fire again while this check
        /// downloads or waits; the final ScheduleNextUpdate call then sets the real next due time.
        /// </summary>
        private static void CheckForUpgradesTimer_Elapsed(object a)
        {
            ScheduleNextUpdate(ScheduleTimerType.Delay);
            ScheduleTimerType timerAction = ScheduleTimerType.Reset;
            UpgradeResult upgradeResult = CheckForUpgrades();
            Logging.Log(string.Format("Check for upgrades returned {0}", upgradeResult), Logging.LogLevel.Info);

            if (upgradeResult == UpgradeResult.Retry)
            {
                // With MaxUpgradeAttempts 4, a Retry at _attempts 0, 1, 2 or 3 schedules a
                // one-minute retry; the fifth consecutive Retry falls through to Reset, which
                // zeroes the counter and waits the normal interval.
                if (_attempts < MaxUpgradeAttempts)
                {
                    Logging.Log(String.Format("Retry attempt: {0}", _attempts), Logging.LogLevel.Info);
                    timerAction = ScheduleTimerType.Retry;
                }
                else
                {
                    Logging.Log("Too many autoupgrade attempts",Logging.LogLevel.Warn);
                    autoUpgradeMetric.Details = "Too many autoupgrade attempts";
                }
            }


            // Version check is always done, hence whenever this value is not none, we want to send this metric.
            if (upgradeResult != UpgradeResult.None)
            {
                SendAUMetric(autoUpgradeMetric);
            }

            if (upgradeResult == UpgradeResult.Success)
            {
                // Blocks this callback for up to four hours on the installer started by
                // RunInstaller; if it exits within that time, a second metric carrying its exit
                // code is sent.
                if (upgradeProcess.WaitForExit(WaitForUpgradeProcessToExit))
                {
                    String details = $"The upgrade process failed, exit code: {upgradeProcess.ExitCode}";
                    Logging.Log(details, Logging.LogLevel.Err);
                    SendAUMetric(new AutoUpgradeMetric
                    {
                        Upgrade_Succeded = UpgradeStageStatus.FAILED,
                        Details = details
                    });
                }
            }
            
            ScheduleNextUpdate(timerAction);
        }

        /// <summary>
        /// Sets the next due time and keeps the period at a newly randomized default interval:
        /// Retry fires after one minute and counts an attempt, Reset uses the default interval and
        /// clears the count, Delay fires after one day and leaves the count alone.
        /// </summary>
        private static void ScheduleNextUpdate(ScheduleTimerType timerDelay)
        {
            Logging.Log(String.Format("Scheduling next upgrade check: {0}", timerDelay), Logging.LogLevel.Info);

            TimeSpan timerInterval = GetTimerDefaultInterval();
            var dueTime = timerInterval;

            switch (timerDelay)
            {
                case ScheduleTimerType.Retry:
                    dueTime = TimeSpan.FromMinutes(1);
                    _attempts++;
                    break;

                case ScheduleTimerType.Reset:
                    _attempts = 0;
                    break;

                case ScheduleTimerType.Delay:
                    dueTime = TimeSpan.FromDays(1);
                    break;
            }

            Logging.Log(String.Format("Next autoupgrade timer will fire after: {0}", dueTime), Logging.LogLevel.Info);
            _checkForUpgradesTimer.Change(dueTime, timerInterval);
        }

        /// <summary>
        /// Runs the device id checker with its logger, then hands it the shared metrics service so
        /// its delayed metrics are recorded.
        /// </summary>
        private static void CheckDeviceId()
        {
            Box.Desktop.DeviceId.DeviceIdChecker deviceIdChecker = new Box.Desktop.DeviceId.DeviceIdChecker(new Box.GlobalLibrary.DeviceId.DeviceIdCheckerLoggerImpl(), true);
            deviceIdChecker.CheckDeviceId();

            DeviceIdCheckerMetricsImpl deviceIdCheckerMetrics = new DeviceIdCheckerMetricsImpl(GetMetricService());
            deviceIdChecker.RecordDelayedMetrics(deviceIdCheckerMetrics);
        }
        /// <summary>
        /// Performs one check and returns its result; everything it and its callees record goes
        /// into the fresh autoUpgradeMetric created here.
        /// </summary>
        private static UpgradeResult CheckForUpgrades()
        {
            if (!AutoUpgradesEnabled())
            {
                Logging.Log("AutoUpgrades disabled", Logging.LogLevel.Info);
                return UpgradeResult.None;
            }

            Logging.Log("Checking for upgrades", Logging.LogLevel.Info);
            autoUpgradeMetric = new AutoUpgradeMetric();

            // An installer from an earlier check that is still running blocks this one; the check
            // ends as Failure, which is reported but not retried sooner.
            if ((upgradeProcess != null) && (!upgradeProcess.HasExited))
            {
                var message = "Previous upgrade process has not finished yet";
                Logging.Log(message, Logging.LogLevel.Err);
                autoUpgradeMetric.Upgrade_Succeded = UpgradeStageStatus.FAILED;
                autoUpgradeMetric.Details = message;
                return UpgradeResult.Failure;
            }

            // Dropping the exited process here means a handle from an earlier pass is not carried
            // into this one.
            upgradeProcess = null;

            // Reports on the previous installation before looking for a new one.
            installerLogsManager.SendMetricsAboutPreviousInstallation(GetMetricService());
            InstalledVersionChecker.CheckInstallationAndSendMetrics(GetMetricService(), GetBoxForOfficeVersion());

            try
            {
               // Any exception from fetching, parsing, version comparison or the rollout lookup
               // ends the check as Retry, with the exception text in the metric.
               return VerifyUpgradeAndStartDownload(GetLatestUpgrade());
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
                autoUpgradeMetric.Details = e.ToString();
                return UpgradeResult.Retry;
            }
        }

        /// <summary>
        /// An upgrade is eligible only when the server names a version, this machine's rollout id
        /// does not exceed the track's canary value, and the offered version is strictly newer than
        /// the running assembly.
        /// </summary>
        private static UpgradeResult VerifyUpgradeAndStartDownload(BoxUpgrade latestBoxUpgrade)
        {
            int rolloutId = GetRolloutId();
            if ((latestBoxUpgrade != null) && (latestBoxUpgrade.Version != null))
            {
                int canaryRolloutId = CanaryRolloutId(latestBoxUpgrade);
                // Example: a machine with rollout id 37 takes a track whose canary value is 50 but
                // skips one at 20; a canary of 0 keeps out every machine with an id from 1 to 100.
                if (rolloutId <= canaryRolloutId)
                {
                    Version currentVersion = new Version(GetBoxForOfficeVersion());
                    Version newVersion = new Version(latestBoxUpgrade.Version);
                    Logging.Log(String.Format("Available version: {0}, current version {1}", newVersion, currentVersion), Logging.LogLevel.Info);
                    if (newVersion > currentVersion)
                    {
                        autoUpgradeMetric.Versions_Check = UpgradeStageStatus.PASSED;
                        autoUpgradeMetric.Previous_Canary = rolloutId.ToString();
                        Logging.Log($"Newer version found {newVersion}", Logging.LogLevel.Info);
                        return DownloadUpgradeOrUseCachedOne(latestBoxUpgrade);
                    }
                    Logging.Log("No upgrade available.", Logging.LogLevel.Info);
                }
                else
                {
                    Logging.Log($"Upgrade not available due a control canary condition (rolloutId = {rolloutId}, canary id = {canaryRolloutId})", Logging.LogLevel.Info);
                }
            }
            else
            {
                Logging.Log("No upgrade available", Logging.LogLevel.Info);
            }
            return UpgradeResult.None;
        }

        /// <summary>
        /// Values from 1 to 100 are used as given, while a missing or out-of-range value such as
        /// 150 becomes 0.
        /// </summary>
        private static int CanaryRolloutId(BoxUpgrade latestBoxUpgrade)
        {
            int canaryRolloutId = 0;
            if (!latestBoxUpgrade.Roullout.HasValue)
            {
                Logging.Log($"Rollout not found assuming rollout = {canaryRolloutId}", Logging.LogLevel.Info);
            }
            else if ((latestBoxUpgrade.Roullout.Value >= minRolloutId) && (latestBoxUpgrade.Roullout.Value <= maxRolloutId))
            {
                canaryRolloutId = latestBoxUpgrade.Roullout.Value;
            }
            else
            {
                Logging.Log($"Rollout = {latestBoxUpgrade.Roullout.Value} is out of range, assuming rollout = {canaryRolloutId}", Logging.LogLevel.Info);
            }
            return canaryRolloutId;
        }

	    /// <summary>
	    /// Reads this machine's rollout id from the 32-bit registry view. A missing key, missing
	    /// value, unparsable text or number outside 1 to 100 causes a new random id to be generated
	    /// and stored.
	    /// </summary>
	    private static int GetRolloutId()
	    {
		    try
		    {
			    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			    {
				    using (RegistryKey subKey = hklm.OpenSubKey(BoxForOfficeRegistryFolder))
					{
						if (subKey != null)
						{
							object val = subKey.GetValue(RolloutIdKeyName);
							if (val != null)
							{
								int number = invalidRolloutId;
								// The value is parsed from its string form, so both a DWORD and a
								// numeric string such as "42" are accepted.
								if (Int32.TryParse(val.ToString() ,out number))
								{
									if (number >= minRolloutId && number <= maxRolloutId)
									{
										return number;
									}
									else
									{
										Logging.Log( $"Rollout Id value {number} is out of valid range[{minRolloutId}..{maxRolloutId}]. A new rollout id will be generated and save to the registry", Logging.LogLevel.Info);
										return CreateNewRolloutId();
									}
								}
								else
								{
									Logging.Log($"Rollout Id value {val.ToString()} is invalid. A new rollout id will be generated and save to the registry", Logging.LogLevel.Info);
									return CreateNewRolloutId();
								}
							}
							else
							{
								Logging.Log("Rollout Id not exist in this installation new rollout id will be generated and save to the registry", Logging.LogLevel.Info);
								return CreateNewRolloutId();
							}                            
						}
						else
						{
							Logging.Log($"Corrupted installation, {BoxForOfficeRegistryFolder} could not be found in windows registry", Logging.LogLevel.Info);
							return CreateNewRolloutId();
						}
					}
			    }
		    }
		    catch(Exception ex)
		    {
			    // Any failure here, including one while writing a new id, is logged and yields
			    // invalidRolloutId.
			    Logging.LogException(ex, "An error occurs when trying to get rollout id");
		    }
		    return invalidRolloutId;
	    }

	    /// <summary>
	    /// Opens the key for writing, which needs write access to HKLM, and stores a random id as a
	    /// DWORD so later calls read back the same value.
	    /// </summary>
	    private static int CreateNewRolloutId()
	    {
			using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			{
				using (RegistryKey subKey = hklm.OpenSubKey(BoxForOfficeRegistryFolder, true))
				{
					Random random = new Random();
					// Random.Next excludes its upper bound, so minRolloutId and maxRolloutId + 1
					// give ids from 1 to 100 inclusive.
					int rolloutId = random.Next(minRolloutId, maxRolloutId + 1);
					subKey.SetValue(RolloutIdKeyName, rolloutId, RegistryValueKind.DWord);
					subKey.Flush();
					return rolloutId;
				}
		    }
	    }

	    /// <summary>
	    /// Five hours plus 0 to 59 whole minutes; a draw of 42 yields 05:42:00.
	    /// </summary>
	    private static TimeSpan GetTimerDefaultInterval()
        {
            Random random = new Random();
            return TimeSpan.FromHours(5) + TimeSpan.FromMinutes(random.Next(60));
        }

        /// <summary>
        /// Returns false only when the AutoUpgradesDisabled value converts to true. A DWORD 1
        /// disables and the string "False" enables; a value Convert.ToBoolean cannot read, such as
        /// the string "1", throws and counts as enabled. This opens the process's default registry
        /// view, not the forced 32-bit view used for the rollout id.
        /// </summary>
        private static bool AutoUpgradesEnabled()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(BoxForOfficeRegistryFolder);
                if (key != null && key.GetValue("AutoUpgradesDisabled") != null)
                {
                    return !Convert.ToBoolean(key.GetValue("AutoUpgradesDisabled"));
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
            // default is enabled
            return true;
        }

        /// <summary>
        /// An AutoUpgradesURL registry value, when present and non-empty, replaces the built-in
        /// manifest URL; read failures fall back to the built-in one.
        /// </summary>
        private static string GetAutoUpgradeUrl()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(BoxForOfficeRegistryFolder);
                if (key != null && key.GetValue("AutoUpgradesURL") != null)
                {
                    if (!key.GetValue("AutoUpgradesURL").ToString().Equals(String.Empty))
                    {
                        return key.GetValue("AutoUpgradesURL").ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
            return AutoUpgradeURL;
        }

        /// <summary>
        /// Four-part version of the running assembly, used for the version comparison, the user
        /// agent and the local fallback track.
        /// </summary>
        private static string GetBoxForOfficeVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Fallback track set with only a "default" track at the running version; since an upgrade
        /// must be strictly newer, using it leads to no upgrade.
        /// </summary>
        private static Dictionary<string, BoxUpgrade> GetLocalVersion()
        {
            var defaultUpgrade = new BoxUpgrade { Version = GetBoxForOfficeVersion() };
            return new Dictionary<string, BoxUpgrade>
            {
                { "default", defaultUpgrade }
            };
        }

        /// <summary>
        /// Downloads and deserializes the manifest. Network failures are swallowed and leave the
        /// local fallback, so they end as None; any other failure, such as bad JSON, is rethrown
        /// and ends the check as Retry.
        /// </summary>
        private static BoxUpgradeTracks GetUpgradeFromServer()
        {
            var tracks = new BoxUpgradeTracks { Tracks = GetLocalVersion() };
            String url = String.Empty;
            try
            {
                url = GetAutoUpgradeUrl();
                // Recorded before the request so the metric shows the URL even when the download
                // fails.
                autoUpgradeMetric.Canary_Url = url;
                string sJSON;
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers.Add("User-Agent", UserAgent);
                    ProxyConfiguration.SetProxy(wc, url);
                    sJSON = wc.DownloadString(url);
                }

                Logging.Log($"Upgrade URL: {url}", Logging.LogLevel.Debug);
                Logging.Log($"Upgrade Info: {sJSON}", Logging.LogLevel.Debug);
                // The server body is read directly as a track set, while the local file goes
                // through the response shape and takes its first entry.
                tracks = new BoxJsonDeserializer(NullValueHandling.Ignore).Deserialize<BoxUpgradeTracks>(sJSON);
            }
            catch (System.Net.WebException webex)
            {
                // Network error
                Logging.Log($"Failed downloading update file from server: {url}", Logging.LogLevel.Info);

                Logging.LogException(webex, Logging.GetModuleAndMethodName());
            }
            catch (Exception jsonEx)
            {
                // json exception
                Logging.Log($"Failed to parse update file from server: {url}", Logging.LogLevel.Info);

                Logging.LogException(jsonEx, Logging.GetModuleAndMethodName());
                throw new Exception($"Failed to parse server tracks from URL: {url}", jsonEx);
            }
            return tracks;
        }

        /// <summary>
        /// Reads upgrade.json from the common application data folder. The parsed set is kept only
        /// if it has a "default" track; a missing file or folder, or any other error, gives the
        /// local fallback.
        /// </summary>
        private static BoxUpgradeTracks GetUpgradeFromFile()
        {
            var defaultTrack = new BoxUpgradeTracks { Tracks = GetLocalVersion() };
            try
            {
                string sJSON = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Box\\Box for Office\\upgrade.json"));
                Logging.Log( $"GetUpgradeFromFile Upgrade Info: {sJSON}", Logging.LogLevel.Info);
                BoxUpgradeTracks tracks = GetUpgradeFromJsonResponse(sJSON);
                if (tracks.HasTracks("default"))
                {
                    defaultTrack = tracks;
                }
                    
            }
            catch (DirectoryNotFoundException )
            {
                // data not found do nothing
                Logging.Log("Local directory for upgrade not found", Logging.LogLevel.Info);

            }
            catch (FileNotFoundException)
            {
                // data not found do nothing
                                Logging.Log("Local file for upgrade not found", Logging.LogLevel.Info);
            }
            catch (Exception ex)
            {
                // json exception
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            return defaultTrack;
        }

        /// <summary>
        /// Returns the track named by the AutoUpgradeTrack registry value when the server set
        /// contains it, otherwise the server's default track. A server set without a "default"
        /// track is replaced by the local fallback. The file-based set is only checked and logged,
        /// never returned.
        /// </summary>
        private static BoxUpgrade GetLatestUpgrade()
        {
            BoxUpgradeTracks tracksFromServer = null;
            try
            {
                // Get latest from versions from server track or Default track
                tracksFromServer = GetUpgradeFromServer();
                
                // Get the default track from local file only to compare, the local Default track should match the parsed and filter Default track
                var defaultTrackFromFile = GetUpgradeFromFile();

                if (!tracksFromServer.HasTracks("default"))
                {
                    tracksFromServer = new BoxUpgradeTracks { Tracks = GetLocalVersion() };
                    Logging.Log("Couldn't retrieve the tracks from Server", Logging.LogLevel.Err);
                }
                if (!defaultTrackFromFile.HasTracks("default"))
                {
                    Logging.Log("Couldn't retrieve the tracks from File", Logging.LogLevel.Err);
                }
                
                if (IsAutoUpgradeTrackDefined())
                {
                    var track = AutoUpgradeTrackFromRegistry();
                    Logging.Log("Specified Track for upgrade: " + track, Logging.LogLevel.Info);

                    if (tracksFromServer.HasTracks(track))
                    {
                        return tracksFromServer.GetTrack(track);
                    }

                    Logging.Log($"Track {track} not found", Logging.LogLevel.Err);
                }
                else
                {
                    Logging.Log("No track defined, checking against default track", Logging.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw ex;
            }
            // Reached when no track is configured or the configured one is missing from the server
            // set.
            return tracksFromServer?.DefaultTrack ?? null;
        }

        /// <summary>
        /// Call only after IsAutoUpgradeTrackDefined returned true; a missing key or value would
        /// throw here.
        /// </summary>
        private static string AutoUpgradeTrackFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BoxForOfficeRegistryFolder))
            {
                return key.GetValue(AutoUpgradeTrackRegistryKyName).ToString();
            }
        }

        private static bool IsAutoUpgradeTrackDefined()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BoxForOfficeRegistryFolder))
            {
                return key != null && key.GetValue(AutoUpgradeTrackRegistryKyName) != null;
            }
        }

        /// <summary>
        /// A null or empty response, or a parse error, gives the local fallback instead of the
        /// first entry.
        /// </summary>
        private static BoxUpgradeTracks GetUpgradeFromJsonResponse(string jsonResponse)
        {
            var defaultTrack = new BoxUpgradeTracks { Tracks = GetLocalVersion() };

            try
            {
                var response = new BoxJsonDeserializer(NullValueHandling.Ignore).Deserialize<BoxUpgradeResponse>(jsonResponse);

                if (response != null && response.Count > 0)
                {
                    defaultTrack = response.Entries[0];
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }

            return defaultTrack;
        }

        /// <summary>
        /// Replaces the folder's ACL with just two rules: full control for LocalSystem and for
        /// Administrators. NoPropagateInherit makes the rules reach the folder's direct children
        /// but not deeper levels; each nested folder made by CreateRandomSafeFolder gets its own
        /// explicit ACL.
        /// </summary>
        static void LockDownInstallerDirectoryPermissions(String folderPath)
        {
            Logging.Log("Setting directory permissions '" + folderPath + "'", Logging.LogLevel.Info);

            DirectorySecurity securityRules = new DirectorySecurity();

            securityRules.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.NoPropagateInherit,
                    AccessControlType.Allow));

            securityRules.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow));

            // Protects the ACL from inheritance and drops inherited rules, so permissions coming
            // from the temp folder no longer apply.
            securityRules.SetAccessRuleProtection(true, false);
            
            var folderInfo = new DirectoryInfo(folderPath);
            folderInfo.SetAccessControl(securityRules);
        }

        /// <summary>
        /// Tries up to DirectoryCreationRetryCount random names under folderPath. A name that
        /// already exists, or any exception during creation or locking, uses up a try. After three
        /// failures it throws, which the download path turns into Retry.
        /// </summary>
        static String CreateRandomSafeFolder(String folderPath)
        {
            for (int i = 0; i < DirectoryCreationRetryCount; i++)
            {
                try
                {
                    String randomFolderPath = Path.Combine(folderPath, Path.GetRandomFileName());
                    if (!Directory.Exists(randomFolderPath))
                    {
                        Logging.Log("Creating dir: '" + randomFolderPath + "'", Logging.LogLevel.Info);
                        // CreateDirectory also creates folderPath if it is missing; only the new
                        // random folder receives the locked ACL.
                        Directory.CreateDirectory(randomFolderPath);

                        LockDownInstallerDirectoryPermissions(randomFolderPath);

                        return randomFolderPath;
                    }
                }
                catch(Exception e)
                {
                    Logging.LogException(e, "Create directory failed");
                }
            }

            throw new Exception("Unable to create random directory");
        }
        
        /// <summary>
        /// Searches every folder under BFOInstallersFolder for a file with the given name whose
        /// SHA1 equals checksum, and returns its path. Returns null if none matches or the search
        /// fails. The hash is lower-case hex compared with case-sensitive Equals, so an upper-case
        /// checksum never matches.
        /// </summary>
        static String FindCachedUpgrade(String filename, string checksum)
        {
            try
            {
                Logging.Log("Looking for previously downloaded " + filename + ", checksum: " + checksum, Logging.LogLevel.Info);

                var di = new DirectoryInfo(BFOInstallersFolder);
                foreach (FileInfo fi in di.GetFiles(filename, SearchOption.AllDirectories))
                {
                    try
                    {
                        if (GetSha1HashFromFile(fi.FullName).Equals(checksum))
                        {
                            Logging.Log("Found " + fi.FullName + " with correct checksum", Logging.LogLevel.Info);
                            return fi.FullName;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogException(ex, "Calculating checksum for " + fi.FullName + " file failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Checking for previously downloaded upgrade failed");
            }

            return null;
        }

        /// <summary>
        /// Builds BFOInstallersFolder\&lt;random&gt;\&lt;random&gt;\&lt;InstallExecutable&gt;.zip
        /// and fills it from a cached copy or from DownloadUrl. It then removes older folders and
        /// passes the zip on for verification. Any exception ends as Retry with the download marked
        /// failed.
        /// </summary>
        private static UpgradeResult DownloadUpgradeOrUseCachedOne(BoxUpgrade latestBoxUpgrade)
        {
            try
            {
                // Stored in the shared field so RemoveOldUpgrades keeps this folder.
                _mainDownloadFolder = CreateRandomSafeFolder(BFOInstallersFolder);
                String downloadFolder = CreateRandomSafeFolder(_mainDownloadFolder);

                // InstallExecutable is the executable's file name; ExtractFile strips ".zip" again
                // to find it, so setup.exe becomes setup.exe.zip and back.
                String fileName = latestBoxUpgrade.CustomMetadata.InstallExecutable + ".zip";
                String fullFileName = Path.Combine(downloadFolder, fileName);

                // Looked up before RemoveOldUpgrades runs, because that call deletes the older
                // folders holding cached copies.
                String cachedUpgradeFile = FindCachedUpgrade(fileName, latestBoxUpgrade.CheckSum);
                if (cachedUpgradeFile != null)
                {
                    File.Copy(cachedUpgradeFile, fullFileName);
                    autoUpgradeMetric.Download_Artifact = DownloadStageStatus.CACHED;
                }
                else
                {
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers.Add("User-Agent", UserAgent);
                        ProxyConfiguration.SetProxy(wc, latestBoxUpgrade.DownloadUrl);
                        wc.DownloadFile(new Uri(latestBoxUpgrade.DownloadUrl), fullFileName);
                    }
                    autoUpgradeMetric.Download_Artifact = DownloadStageStatus.PASSED;
                }

                RemoveOldUpgrades();

                return VerifyDownloadedFile(fullFileName, latestBoxUpgrade.CheckSum);
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
                autoUpgradeMetric.Download_Artifact = DownloadStageStatus.FAILED;
                autoUpgradeMetric.Details = e.ToString();
                return UpgradeResult.Retry;
            }
        }

        /// <summary>
        /// Extracts every .exe entry into the zip's folder, overwriting existing files, then checks
        /// the embedded signature of the expected executable and runs it. A failed signature check
        /// ends as Failure without a quick retry; any exception deletes the zip and ends as Retry.
        /// </summary>
        private static UpgradeResult ExtractFile(string zipFileName)
        {
            try
            {
                // Drops the four characters of ".zip" to get the path of the executable the
                // archive is expected to contain.
                string fullFileName = zipFileName.Substring(0, zipFileName.Length - 4);

                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipFileName))
                {
                    string downloadPath = Path.GetDirectoryName(zipFileName);
                    zip.ExtractSelectedEntries("*.exe", String.Empty, downloadPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    Logging.Log("Upgrade extracted", Logging.LogLevel.Info);
                    autoUpgradeMetric.Unzip_Artifact = UpgradeStageStatus.PASSED;
                }
                    
                if (CertificateVerifier.VerifyEmbeddedSignature(fullFileName))
                {
                    return RunInstaller(fullFileName);
                }
                
                var details = $"Invalid certificate signature";
                Logging.Log(details, Logging.LogLevel.Err);
                autoUpgradeMetric.Details = details;
                autoUpgradeMetric.Upgrade_Succeded = UpgradeStageStatus.FAILED;
            }
            catch (Exception e)
            {
                // Removing the zip keeps FindCachedUpgrade from offering it again.
                RemoveFile(zipFileName);

                Logging.LogException(e, Logging.GetModuleAndMethodName());
                autoUpgradeMetric.Details = e.ToString();
                autoUpgradeMetric.Unzip_Artifact = UpgradeStageStatus.FAILED;
                return UpgradeResult.Retry;
            }
            
            return UpgradeResult.Failure;
        }

        private static void RemoveFile(String fullFileName)
        {
            try
            {
                File.Delete(fullFileName);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Could not remove file: " + fullFileName);
            }
        }

        /// <summary>
        /// Starts the installer silently, with a verbose log at the path from the installer logs
        /// manager, and returns Success without waiting. The process is kept in upgradeProcess for
        /// the timer callback and the next check. A start failure ends as Retry.
        /// </summary>
        private static UpgradeResult RunInstaller(string fullFileName)
        {
            try
            {
                String installLogPath = installerLogsManager.GetInstallerLogPath();
                Logging.Log("Installing upgrade", Logging.LogLevel.Info);

                // Run the installer and verify the exit code
                upgradeProcess = Process.Start(fullFileName, "/quiet /norestart /L*V \"" + installLogPath + "\"");

                // Reads the rollout id again once the installer has started.
                autoUpgradeMetric.Current_Canary = GetRolloutId().ToString();
                autoUpgradeMetric.Install_Upgrade = UpgradeStageStatus.PASSED;
                autoUpgradeMetric.Upgrade_Succeded = UpgradeStageStatus.PASSED;

                return UpgradeResult.Success;
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
                autoUpgradeMetric.Install_Upgrade = UpgradeStageStatus.FAILED;
                autoUpgradeMetric.Details = e.ToString();
                return UpgradeResult.Retry;
            }
        }

        /// <summary>
        /// Deletes each top-level folder under BFOInstallersFolder except _mainDownloadFolder,
        /// including cached copies from earlier checks. A folder that cannot be deleted, or a
        /// failed listing, is logged and skipped.
        /// </summary>
        private static void RemoveOldUpgrades()
        {
            Logging.Log("Removing folders except " + _mainDownloadFolder, Logging.LogLevel.Info);
            try
            {
                DirectoryInfo downloadDir = new DirectoryInfo(BFOInstallersFolder);
                foreach (var tempFolder in downloadDir.GetDirectories())
                {
                    // remove everything except current
                    if (tempFolder.FullName != _mainDownloadFolder)
                    {
                        try
                        {
                            tempFolder.Delete(true);
                        }
                        catch(Exception ex)
                        {
                            Logging.LogException(ex, "Could not remove directory");
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Could not list directories");
            }
        }

        /// <summary>
        /// A match moves on to extraction; a mismatch ends as Retry and leaves the file for
        /// RemoveOldUpgrades to clear on a later check.
        /// </summary>
        private static UpgradeResult VerifyDownloadedFile(string fullFileName, string checksum)
        {
            if (GetSha1HashFromFile(fullFileName).Equals(checksum))
            {
                Logging.Log("Upgrade downloaded correctly and passed SHA1 verification", Logging.LogLevel.Info);
                return ExtractFile(fullFileName);
            }

            Logging.Log("SHA1 verification failed", Logging.LogLevel.Info);
            autoUpgradeMetric.Details = "SHA1 verification failed";
            return UpgradeResult.Retry;
        }

        /// <summary>
        /// Hashes the whole file and returns 40 lower-case hex characters, two per byte of the
        /// 20-byte SHA1 value; a missing file throws.
        /// </summary>
        private static string GetSha1HashFromFile(string path)
        {
            var builder = new StringBuilder();
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var cryptoService = new SHA1CryptoServiceProvider();
                byte[] hash = cryptoService.ComputeHash(fileStream);
                fileStream.Close();
                for (int i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Starts the send without awaiting it; only exceptions thrown before the call returns are
        /// caught and logged.
        /// </summary>
        static void SendAUMetric(AutoUpgradeMetric metric)
        {
            try
            {
                // Fire and forget
                GetMetricService().SendSingleMetricAsync(metric, null);
                Logging.Log("Recorded AU metric.", Logging.LogLevel.Info);
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Creates the metrics service on first use and reuses it for all later metrics.
        /// </summary>
        static MetricsService GetMetricService()
        {
            if (metricsService == null)
            {
                metricsService = new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), CalvaVan.Reporter.Component.AutoUpgrade);
            }

            return metricsService;
        }

    }

}
