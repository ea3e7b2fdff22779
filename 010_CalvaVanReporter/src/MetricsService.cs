/*
 * Moves metrics two ways. Record calls write one metric into a local store file through
 * ICalvaVan's Init, Record and Shutdown, and a timer begun by Start periodically reopens that
 * store and calls Flush. Send calls post one metric as JSON over HTTP and never touch the store.
 * Store access is serialized by storeLock within this instance and by a machine-wide named mutex
 * across processes. The first Record builds the configuration through Init; until then the timer
 * skips its flush.
 */
namespace CalvaVan.Reporter
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using Box.GlobalLibrary;
    using CalvaVan.Reporter.Metrics;
    using CalvaVan.Wrappers;
    using CalvaVan.Wrappers.Interfaces;
    using Newtonsoft.Json;

    public class MetricsService : IMetricsService
    {
        /// <summary>
        /// Default address for the Send methods; SendSingleMetric reads a registry override.
        /// </summary>
        private const string gen204_json_endpoint = "https://client-log.vendor.example/index.php?rm=gen204_json_record";
        private ICalvaVan calvaVan;
        /// <summary>
        /// Null until the first Record runs Init, which is why ReportMetrics checks initialized
        /// first.
        /// </summary>
        private MetricsConfiguration configuration;
        /// <summary>
        /// Null until Start creates it.
        /// </summary>
        private System.Timers.Timer metricsSendTimer;
        /// <summary>
        /// Timer period in milliseconds after the first tick, set by Start.
        /// </summary>
        private int sendMetricsInterval;
        /// <summary>
        /// Delay before the first tick, 5000 ms after Start.
        /// </summary>
        private readonly int sendMetricsDueTime;
        private WellKnownSidType permissionsScope;
        /// <summary>
        /// volatile because the timer's worker thread reads it while Record and Stop write it from
        /// other threads.
        /// </summary>
        private volatile bool initialized;
        // Init, Record or Flush, and Shutdown of the store run as one unit, one thread at a time:
        // Init cannot run twice, and a Shutdown must not end another thread's session.
        private readonly object storeLock = new object();

        public bool Initialized => this.initialized;

        public Component Component { get; }

        public MetricsService(ICalvaVan calvaVan, Component component)
        {
            this.calvaVan = calvaVan;
            this.Component = component;
            this.sendMetricsDueTime = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
        }

        /// <summary>
        /// Starts metrics as a Service.
        /// </summary>
        /// <param name="sendMetricsIntervalMinutes">
        /// The interval in minutes
        /// When setting 0 or negative value, the interval is SendMetricIntervalMinutes (60 minutes)
        /// </param>
        public void Start(int sendMetricsIntervalMinutes)
        {
            try
            {
                // Example: 15 minutes gives 900000 ms, which is used; 0, a negative value, or
                // anything from 60 minutes up leaves the 3600000 ms default.
                int sendMetricsIntervalMapToMilliseconds = sendMetricsIntervalMinutes * 60000;
                this.sendMetricsInterval = (int)MetricsConfig.SendMetricIntervalMinutes.TotalMilliseconds;

                if (sendMetricsIntervalMapToMilliseconds > 0 && sendMetricsIntervalMapToMilliseconds < this.sendMetricsInterval)
                {
                    this.sendMetricsInterval = sendMetricsIntervalMapToMilliseconds;
                }

                // Starts with the short due time, and the first tick in ReportMetrics swaps in the
                // real interval, so the first flush comes about five seconds after Start.
                this.metricsSendTimer = new System.Timers.Timer(this.sendMetricsDueTime);
                // Each tick runs ReportMetrics, and the timer keeps repeating because AutoReset is
                // left at its default.
                this.metricsSendTimer.Elapsed += async (s, e) =>
                {
                    await this.ReportMetrics();
                };

                this.metricsSendTimer.Start();
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Stops metrics as a service.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Stopping the timer first prevents a new flush from starting, though a flush
                // already running on another thread can still hold the mutex.
                this.metricsSendTimer.Stop();

                // Owned only through WaitOne, so the one ReleaseMutex leaves it free.
                using (Mutex metricsMutex = new Mutex(false, MetricsConfig.MetricsMutexId))
                {
                    try
                    {
                        // Waits at most 500 ms; if another holder keeps the mutex that long, the
                        // store is not shut down here.
                        if (metricsMutex.WaitOne(MetricsConfig.ShutdownWaitInterval))
                        {
                            this.calvaVan.Shutdown();
                        }
                    }
                    finally
                    {
                        metricsMutex.ReleaseMutex();
                        // Cleared so the next Record runs Init again, and the timer skips flushing
                        // until then.
                        this.initialized = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Error stopping metrics service");
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Runs on the thread pool, and Data is built inside the task, so property changes made
        /// after this call may still be included.
        /// </summary>
        public void RecordSingleMetricAsync(Metric metricData)
        {
            Task.Run(() =>
            {
                this.RecordSingleMetricLogic(metricData.Name, metricData.Data);
            });
        }

        /// <summary>
        /// Blocks the caller until the store write and its Shutdown finish, including the Init on
        /// first use.
        /// </summary>
        public void RecordSingleMetric(Metric metricData)
        {
            this.RecordSingleMetricLogic(metricData.Name, metricData.Data);
        }

        /// <summary>
        /// Sends a single metric to the Gen204 endpoint in the background, without waiting for the response.
        /// </summary>
        /// <param name="metricData">a typeof(Metric) see the Metrics folder for the various types of Metrics.</param>
        public void SendSingleMetricAsync(Metric metricData, HttpClient httpClient = null)
        {
            // Any failure is logged inside SendSingleMetric, so the caller never sees it.
            Task.Run(() =>
            {
                this.SendSingleMetric(metricData, httpClient);
            });
        }

        public void SendSingleMetric(Metric metricData, HttpClient httpClient = null)
        {
            try
            {
                // A new client is made for each call when none is given.
                if (httpClient == null)
                {
                    httpClient = new HttpClient();
                }

                Logging.LogInfo($"Sending metric {metricData.Name} to Gen204 json endpoint.");

                // The client is disposed after this one request, whether it was created here or
                // passed in, so a passed client must not be used again.
                using (httpClient)
                using (var httpReqMsg = new HttpRequestMessage())
                {
                    // The registry value MetricsJsonURL overrides the address.
                    httpReqMsg.RequestUri = new Uri(RegistryUtilities.Setting("MetricsJsonURL", gen204_json_endpoint));
                    httpReqMsg.Method = HttpMethod.Post;
                    // The body is a one-element JSON array holding the Data dictionary, so the
                    // endpoint receives [ { "application_version": ..., "event_type": ..., ... }
                    // ].
                    httpReqMsg.Content = new StringContent(JsonConvert.SerializeObject(new[] { metricData.Data }), System.Text.Encoding.UTF8, "application/json");

                    // Blocks on Result; a failed request throws and is logged by the catch below,
                    // with no retry.
                    HttpResponseMessage responseMessage = httpClient.SendAsync(httpReqMsg).Result;

                    // json endpoint returns HttpStatusCode.Created = 201
                    if (responseMessage.StatusCode == HttpStatusCode.OK
                        || responseMessage.StatusCode == HttpStatusCode.Created
                        || responseMessage.StatusCode == HttpStatusCode.Accepted)
                    {
                        Logging.LogInfo($"Metrics sent to the endpoint");
                    }
                    else
                    {
                        Logging.LogInfo($"Metrics was not sent to the endpoint, response: {responseMessage.StatusCode}");
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Called from RecordSingleMetricLogic under storeLock, once per session until Stop clears
        /// initialized.
        /// </summary>
        private void Init()
        {
            string metricDataPath = Path.Combine(
                System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                MetricsConfig.BoxForOfficeMetricsFolder);

            // This configuration is reused by every later Init of the store, in the Record path
            // and in ReportMetrics.
            this.configuration = new MetricsConfiguration
            {
                ApplicationID = $"{MetricsConfig.ApplicationId} {this.Component}",
                ApplicationName = MetricsConfig.ApplicationName,
                DeviceID = MetricsHelper.GetDeviceId(),
                ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                PostIntervalInSeconds = 0,
                DisableSender = 1,
                InitialPostDelaySeconds = 0,
                MetricDataPath = Path.Combine(metricDataPath, MetricsConfig.MetricsDatabaseFileName)
            };

            this.permissionsScope = WellKnownSidType.AuthenticatedUserSid;

            Logging.LogDebug(
                $@"MetricsSender initialized with:
ApplicationId: {this.configuration.ApplicationID}
InstallationId: {this.configuration.DeviceID}
MetricDataPath: {metricDataPath}
ApplicationVersion: {this.configuration.ApplicationVersion}
Environment: {MetricsHelper.GetEnvironment()}
Permissions scope: {this.permissionsScope}");

            // give authenticated users permissions in the metric folder so every process can use it
            FileSystemUtils.CreateFolderWithInheritPermissions(metricDataPath, this.permissionsScope, FileSystemRights.Modify);

            // Creates the database file if needed before the store is used; this step catches its
            // own failures, so initialized below is set even when it timed out or failed.
            this.InitializeMetricsDatabaseWithPermissions();

            this.initialized = true;
        }

        /// <summary>
        /// Creates the store file once and widens its permissions, leaving the store shut down
        /// afterwards.
        /// </summary>
        private void InitializeMetricsDatabaseWithPermissions()
        {
            try
            {
                // When this runs on a thread that already owns the mutex from
                // RecordSingleMetricLogic, WaitOne succeeds at once because a mutex counts
                // recursive acquisition, and the ReleaseMutex below undoes only this level.
                using (Mutex metricsMutex = new Mutex(false, MetricsConfig.MetricsMutexId))
                {
                    // Block until we acquire the mutex or the wait times out
                    if (metricsMutex.WaitOne(MetricsConfig.WaitIntervalMinutes))
                    {
                        try
                        {
                            // If the store is already open in this process, nothing is created or
                            // changed.
                            if (!this.calvaVan.Initialized)
                            {
                                // Init is what creates the file; an existing file is left in place
                                // and only gets its permissions.
                                if (!File.Exists(this.configuration.MetricDataPath))
                                {
                                    this.calvaVan.Init(this.configuration);
                                }

                                // Give the permissions scope full control of the database file
                                FileSystemUtils.AddPermissionsToFile(this.configuration.MetricDataPath, this.permissionsScope, FileSystemRights.FullControl);
                            }
                        }
                        finally
                        {
                            // Closing the store after creating it lets the Record path call Init
                            // on it again afterwards.
                            if (this.calvaVan.Initialized)
                            {
                                this.calvaVan.Shutdown();
                            }

                            metricsMutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
        }

        private Task ReportMetrics()
        {
            // First tick only: switch from the 5000 ms start delay to the configured period.
            if (this.metricsSendTimer.Interval == this.sendMetricsDueTime)
            {
                this.metricsSendTimer.Interval = this.sendMetricsInterval;
            }

            // The returned task completes when the flush attempt ends.
            return Task.Factory.StartNew(() =>
            {
                // Before any Record, configuration is still null, so there is nothing to
                // initialize the store with.
                if (!this.Initialized)
                {
                    Logging.Log("Metrics Service has not been initialized, aborting report metrics task.", Logging.LogLevel.Error);
                    return;
                }

                try
                {
                    Logging.LogDebug("ReportMetrics called");

                    // Holding storeLock keeps this instance's Record from opening the store in the
                    // middle of a flush.
                    lock (this.storeLock)
                    {
                        using (Mutex metricsMutex = new Mutex(false, MetricsConfig.MetricsMutexId))
                        {
                            // Block message send until other process sends metric
                            if (metricsMutex.WaitOne(MetricsConfig.WaitIntervalMinutes))
                            {
                                Logging.LogDebug("Initializing metrics with configuration");
                                // Called without checking calvaVan.Initialized; the Record path
                                // and the database setup both shut the store down before releasing
                                // storeLock, so it is expected to be closed here.
                                this.calvaVan.Init(this.configuration);

                                try
                                {
                                    Logging.LogDebug("Flushing metrics");
                                    this.calvaVan.Flush();
                                }
                                catch (Exception e)
                                {
                                    Logging.LogException(e, Logging.GetModuleAndMethodName());
                                }
                                finally
                                {
                                    // Closes the store whether Flush worked or not, before the
                                    // mutex is released to other processes.
                                    if (this.calvaVan.Initialized)
                                    {
                                        this.calvaVan.Shutdown();
                                    }

                                    metricsMutex.ReleaseMutex();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogException(e, Logging.GetModuleAndMethodName());
                }

            });
        }

        /// <summary>
        /// Writes one metric: under storeLock it runs the first-use Init while touching the named
        /// mutex, then opens the store, records the metric and shuts the store down again, so the
        /// store is not left open between calls.
        /// </summary>
        private void RecordSingleMetricLogic(string metricName, System.Collections.Generic.Dictionary<string, string> metricData)
        {
            lock (this.storeLock)
            {
                try
                {
                    // Owned only when this call creates it; held elsewhere, it is not released here.
                    using (Mutex metricsMutex = new Mutex(true, MetricsConfig.MetricsMutexId, out bool ownsMutex))
                    {
                        // Init runs only on first use or after Stop has cleared initialized.
                        if (!this.initialized)
                        {
                            this.Init();
                        }

                        if (ownsMutex)
                        {
                            metricsMutex.ReleaseMutex();
                        }
                    }

                    // This needs to be outside the mutex, otherwise it can get stuck in a deadlock described here:
                    // https://stackoverflow.com/a/13371258 (the mutex was too far away on the call stack)
                    // The Init method cannot be called twice without calling Shutdown or it will get stuck in a deadlock.
                    if (!this.calvaVan.Initialized)
                    {
                        this.calvaVan.Init(this.configuration);
                    }

                    // Record runs without the named mutex; only storeLock guards it within this
                    // process.
                    this.calvaVan.Record(metricName, metricData);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
                finally
                {
                    // Runs even when Record throws, so the next caller here or in ReportMetrics
                    // finds the store closed.
                    if (this.calvaVan.Initialized)
                    {
                        this.calvaVan.Shutdown();
                    }
                }
            }
        }
    }
}
