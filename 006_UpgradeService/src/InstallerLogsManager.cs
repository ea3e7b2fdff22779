using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;

using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;

namespace UpgradeService
{
    /// <summary>
    /// Keeps at most LogCount installer logs in a Logs folder beside the service executable, and
    /// turns the newest log into failure metrics.
    /// </summary>
    public class InstallerLogsManager
    {
        /// <summary>
        /// Index 0 is the newest log and LogCount - 1 the oldest kept. With 10, files run from the
        /// base .log file to .9.log.
        /// </summary>
        private const int LogCount = 10;
        private const string LogFileName = "BoxForOfficeInstaller";

        /// <summary>
        /// Captures the action name before the first period on a line that reports return value 3.
        /// The Japanese variant also accepts a full-width period and the localized text.
        /// </summary>
        private static readonly Regex FailedActionRegex = new Regex(": (\\b.*\\b)\\..*Return value 3");
        private static readonly Regex FailedActionRegexJapanese = new Regex(": (\\b.*\\b)[。\\.].*戻り値 3");
        private static readonly Regex InstallationTypeRegex = new Regex(@"Windows Installer (installed|reconfigured) the product");
        private static readonly Regex ExitCodeRegex = new Regex(@"MainEngineThread is returning (\d*)");

        /// <summary>
        /// Last write time of the last log already reported. It starts as DateTime.MinValue, so the
        /// first call processes any existing log.
        /// </summary>
        private DateTime lastLogMetricsTimestamp;
        private ILogReader logReader = new LogReader();

        public InstallerLogsManager()
        {
        }

        /// <summary>
        /// Lets tests supply log lines without touching the file system.
        /// </summary>
        public InstallerLogsManager(ILogReader logReader)
        {
            this.logReader = logReader;
        }

        /// <summary>
        /// Get the installer log path made for the current installer run
        /// </summary>
        /// <returns></returns>
        public string GetInstallerLogPath()
        {
            // Rolling happens before the path is handed out, so the new run writes a fresh base
            // log and the previous one becomes .1.log. The returned path is always the index-0
            // path.
            var firstLogPath = GetFirstLogPath();

            if (File.Exists(firstLogPath))
            {
                RollLogs();
            }

            return firstLogPath;
        }

        /// <summary>
        /// Logs directory path in UpgradeService directory
        /// </summary>
        private string GetLogsDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        /// <summary>
        /// The recent log path
        /// </summary>
        /// <returns></returns>
        private string GetFirstLogPath()
        {
            return Path.ChangeExtension(Path.Combine(GetLogsDirectory(), LogFileName), "log");
        }

        /// <summary>
        /// Child log path (index is bigger than 0)
        /// </summary>
        private string GetLogPath(int index)
        {
            string logPath = GetFirstLogPath();
            // ChangeExtension replaces ".log" with ".{index}.log"; for example, index 3 gives
            // "BoxForOfficeInstaller.3.log". Index 0 or below gives the base path.
            return index <= 0 ? logPath : Path.ChangeExtension(logPath, string.Format("{0}.log", index));
        }
        
        /// <summary>
        /// Each installer run creates a log file. The logs are rolled: old logs are transferred to older logs and the old logs are removed. 
        /// The total count of logs is constant.
        /// </summary>
        private void RollLogs()
        {
            Logging.Log("Rolling logs", Logging.LogLevel.Info);

            try
            {
                // The oldest slot is emptied first because File.Move throws when the destination
                // already exists.
                var logToRemoveOnRoll = GetLogPath(LogCount - 1);
                if (File.Exists(logToRemoveOnRoll))
                {
                    Logging.Log("Deleting log - path: '" + logToRemoveOnRoll, Logging.LogLevel.Info);
                    File.Delete(logToRemoveOnRoll);
                }
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, "Failed to delete oldest log");
            }

            // Walks from the second-oldest slot down to 0, so each file moves into a slot already
            // vacated. Each move is caught on its own; a failed move leaves that file in place and
            // the loop goes on.
            for (int i = LogCount - 2; i >= 0; i--)
            {
                var nextIndex = i + 1;
                // prevLogPath is the newer file at index i, and nextLogPath is the older slot i +
                // 1.
                var prevLogPath = GetLogPath(i);
                var nextLogPath = GetLogPath(nextIndex);

                try
                {
                    if (File.Exists(prevLogPath))
                    {
                        Logging.Log("Rolling log - from: '" + prevLogPath + "', to: '" + nextLogPath + "'", Logging.LogLevel.Info);
                        File.Move(prevLogPath, nextLogPath);
                    }
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, "Failed to roll log - from: '" + prevLogPath + "', to: '" + nextLogPath + "'");
                }
            }
        }

        /// <summary>
        /// Report metrics about previous installation
        /// </summary>
        /// <param name="metricsService">Metrics service used to send metrics</param>
        public void SendMetricsAboutPreviousInstallation(MetricsService metricsService)
        {
            // At most one round of metrics is sent per log, identified by its last write time.
            // Nothing is sent when no log exists, when it was already handled, or when the exit
            // code is 0. All exceptions are logged and swallowed.
            try
            {
                var installationInfo = GetPreviousInstallationInfo();
                if (installationInfo == null)
                {
                    Logging.Log("No information about previous installation found", Logging.LogLevel.Info);
                    return;
                }

                // this method may be called repeatedly but it should check logs only after new installation 
                // to check whether the timestamp differs from the previous one we store it in a variable 
                if (lastLogMetricsTimestamp == installationInfo.LastWriteTime)
                {
                    Logging.Log("Previous installation logs were already processed", Logging.LogLevel.Info);
                    return;
                }
                // Stored before any metric is sent, so a log is not reported twice even if sending
                // fails.
                lastLogMetricsTimestamp = installationInfo.LastWriteTime;

                Logging.Log($"Succesfully read information from previous installation logs. " +
                    $"Last written: {installationInfo.LastWriteTime}, Exit code {installationInfo.ExitCode}, " +
                    $"Actions failed: {installationInfo.FailedActions.Count}, " +
                    $"Installation type: {installationInfo.Type}", Logging.LogLevel.Info);

                // do not send metrics when the last installation was successful
                if (installationInfo.ExitCode == 0)
                {
                    return;
                }
                
                // send metric with general information
                var metric = new AutoUpgradeErrorMetric
                {
                    Details = $"Exit code: {installationInfo.ExitCode}"
                };
                // Sends one metric with the exit code, then one per failed action, then one more
                // if the run was a reconfiguration.
                SendMetric(metricsService, metric);

                // send separate metric for each failed action
                foreach (string failedAction in installationInfo.FailedActions)
                {
                    metric = new AutoUpgradeErrorMetric
                    {
                        Details = "Failed action: " + failedAction
                    };
                    SendMetric(metricsService, metric);
                }

                // Before AU, each time user AU upgraded product via AU, the last installation was reconfigure
                if (installationInfo.Type == PreviousInstallationInfo.InstallationType.Reconfiguration)
                {
                    metric = new AutoUpgradeErrorMetric
                    {
                        Details = "Reconfiguration"
                    };
                    SendMetric(metricsService, metric);
                }
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, "Could not check previous logs");
            }
        }

        /// <summary>
        /// Read previous installation info from log file.
        ///
        /// The first created log file is used for parsing.
        /// All logs from installation contains wanted info.
        /// The file is never rewritten by the installer anymore
        /// (e.g., by a reconfiguration during a service pack installation triggered by AU).
        /// </summary>
        public PreviousInstallationInfo GetPreviousInstallationInfo()
        {
            // Returns null when no index-0 log exists. Otherwise the same file is read three
            // times, once per field.
            var firstLogPath = GetFirstLogPath();
            if (!File.Exists(firstLogPath))
            {
                return null;
            }

            return new PreviousInstallationInfo
            {
                LastWriteTime = File.GetLastWriteTime(firstLogPath),
                ExitCode = ReadExitCodeFromLogs(),
                FailedActions = GetListOfFailedActionsFromLogs(),
                Type = GetInstallationTypeFromLogs()
            };
        }

        /// <summary>
        /// Search every log line for regex matches.
        /// When a log line has multiple regex matches, only the first one is taken
        /// </summary>
        public int ReadExitCodeFromLogs()
        {
            string file = GetFirstLogPath();

            foreach (string line in logReader.ReadLines(file))
            {
                Match match = ExitCodeRegex.Match(line);
                if (match.Success && match.Groups.Count == 2)
                {
                    // Only the first matching line counts; later exit-code lines are ignored.
                    return int.Parse(match.Groups[1].Value);
                }
            }

            // A log without an exit-code line reports 0, which the caller treats as success.
            return 0;
        }

        /// <summary>
        /// Search every log line for regex matches.
        /// When a log line has multiple regex matches, only the first one is taken
        /// </summary>
        public PreviousInstallationInfo.InstallationType GetInstallationTypeFromLogs()
        {
            string file = GetFirstLogPath();

            foreach (string line in logReader.ReadLines(file))
            {
                Match match = InstallationTypeRegex.Match(line);
                // The first line saying "installed" or "reconfigured" decides the type. If no line
                // says either, the type is Unknown.
                if (match.Success && match.Groups.Count == 2)
                {
                    if (match.Groups[1].Value.Equals("installed"))
                    {
                        return PreviousInstallationInfo.InstallationType.Installation;
                    }
                    if (match.Groups[1].Value.Equals("reconfigured"))
                    {
                        return PreviousInstallationInfo.InstallationType.Reconfiguration;
                    }
                }
            }

            return PreviousInstallationInfo.InstallationType.Unknown;
        }

        /// <summary>
        /// Search every log line for regex matches.
        /// </summary>
        public List<string> GetListOfFailedActionsFromLogs()
        {
            string file = GetFirstLogPath();
            List<string> failedActions = new List<string>();

            foreach (string line in logReader.ReadLines(file))
            {
                // Both patterns are tried on every line, so a line matching both adds the action
                // twice. Repeats across lines are kept as well.
                var regexes = new[] { FailedActionRegex.Match(line), FailedActionRegexJapanese.Match(line) };
                foreach (Match match in regexes)
                {
                    if (match.Success && match.Groups.Count == 2)
                    {
                        failedActions.Add(match.Groups[1].Value);
                    }
                }
            }

            return failedActions;
        }

        /// <summary>
        /// Send selected metric
        /// </summary>
        /// <param name="metricsService"></param>
        /// <param name="metric"></param>
        private static void SendMetric(MetricsService metricsService, Metric metric)
        {
            try
            {
                // The call is not awaited, so this method goes on and logs without waiting for the
                // send to finish.
                metricsService.SendSingleMetricAsync(metric);
                Logging.Log("Recorded AU metric.", Logging.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Retrieves all lines from the log file and can be mocked in tests
        /// </summary>
        public class LogReader : ILogReader
        {
            /// <summary>
            /// File.ReadLines reads lazily, so the file is open only while a caller enumerates. It
            /// throws if the file does not exist.
            /// </summary>
            public IEnumerable<string> ReadLines(string path)
            {
                return File.ReadLines(path);
            }
        }

        public interface ILogReader
        {
            IEnumerable<string> ReadLines(string path);
        }
    }
}
