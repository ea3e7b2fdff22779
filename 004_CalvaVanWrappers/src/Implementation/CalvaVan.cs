using CalvaVan.Wrappers.Interfaces;
using Box.GlobalLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvaVan.Wrappers.Implementation
{
    public enum MetricType
    {
        Count,
        Timer
    }

    public sealed class CalvaVan : ICalvaVan
    {
        #region CallBacks

        /// <summary>
        /// Used synchronously from the native post callback.
        /// </summary>
        private readonly HttpClient httpClient;

        private readonly IMetricsCollector metricsCollector;

        /// <summary>
        /// Signatures and Cdecl must match what the native collector calls; changing either breaks
        /// the interop.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate int PostCallback(IntPtr context, string url, string payload, IntPtr headers);

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void LogCallback(IntPtr context, int logLevel, string message);

        /// <summary>
        /// Held in fields so the delegates live as long as this object; if they were collected, the
        /// native side would call freed thunks.
        /// </summary>
        private PostCallback postCallback;
        private LogCallback logCallback;

        private void InitCallbacks()
        {
            postCallback = new PostCallback(PostCallbackImpl);
            logCallback = new LogCallback(LogCallbackImpl);
        }

        #endregion

        #region Ctors

        public CalvaVan(IMetricsCollector metricsCollector, HttpClient httpClient)
        {
            this.metricsCollector = metricsCollector;
            this.httpClient = httpClient;
            InitCallbacks();
        }

        /// <summary>
        /// Picks the native binding by process bitness, since a process cannot load a library of
        /// the other bitness.
        /// </summary>
        public CalvaVan()
        {
            if (Environment.Is64BitProcess)
            {
                metricsCollector = new MetricsCollector_x64();
            }
            else
            {
                metricsCollector = new MetricsCollector_x86();
            }
            httpClient = new HttpClient();
            InitCallbacks();
        }

        #endregion

        #region ICalvaVan

        public bool Initialized { get; private set; }

        public MetricsConfiguration MetricsConfiguration { get; private set; }

        /// <summary>
        /// Initialize the Metric Wrapper
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns>true if initializes, false otherwise</returns>
        public bool Init(MetricsConfiguration configuration)
        {
            Logging.LogInfo("Initializing the metrics collector");

            // Default values; the registry value MetricsCollectionURL overrides the address.
            configuration.MetricCollectionURL = RegistryUtilities.Setting("MetricsCollectionURL", "https://metrics-collector.example/index.php?rm=gen204_sync_record");
            // Caller-supplied callbacks win; otherwise this instance's delegates are used.
            configuration.PostCallback = configuration.PostCallback ?? postCallback;
            configuration.LogCallback = configuration.LogCallback ?? logCallback;
            // Context, record limits and the sender flag are always overwritten here, whatever the
            // caller passed.
            configuration.Context = IntPtr.Zero;
            configuration.PostMaxRecords = 0;
            configuration.DBMaxRecords = 0;
            // With the batch sender disabled, data leaves only when Flush is called.
            configuration.DisableSender = 1;
            this.MetricsConfiguration = configuration;

            int result = metricsCollector.InitializeMetricsCollector(configuration);
            // 0 from the native call is the only success value.
            Initialized = result == 0;

            if (result != 0)
            {
                Logging.LogError($"Failed to initialized metrics collector - error: {result}");
            }

            return Initialized;
        }

        /// <summary>
        /// Record a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <returns>true if the metric was recorded, false otherwise</returns>
        public bool Record(string metricName, [CallerFilePath] string callerFilePath = null)
        {
            return Record(metricName, MetricType.Count, 1, callerFilePath);
        }

        /// <summary>
        /// Record a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="keyValuePairs">key value pairs to use as values</param>
        /// <returns>true if the metric was recorded, false otherwise</returns>
        public bool Record(string metricName, Dictionary<string, string> keyValuePairs, [CallerFilePath] string callerFilePath = null)
        {
            return Record(metricName, MetricType.Count, 1, keyValuePairs, new Dictionary<string, string>(), callerFilePath);
        }

        /// <summary>
        /// Record a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="metricType"></param>
        /// <param name="metricValue"></param>
        /// <returns>true if the metric was recorded, false otherwise</returns>
        public bool Record(string metricName, MetricType metricType, int metricValue, [CallerFilePath] string callerFilePath = null)
        {
            return Record(metricName, metricType, metricValue, new Dictionary<string, string>(), callerFilePath);
        }

        /// <summary>
        /// Record a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="metricType"></param>
        /// <param name="metricValue"></param>
        /// <param name="keyValuePairs">key value pairs to use as values</param>
        /// <returns>true if the metric was recorded, false otherwise</returns>
        public bool Record(string metricName, MetricType metricType, int metricValue, Dictionary<string, string> keyValuePairs, [CallerFilePath] string callerFilePath = null)
        {
            return Record(metricName, metricType, metricValue, keyValuePairs, new Dictionary<string, string>(), callerFilePath);
        }

        /// <summary>
        /// Record a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="metricType"></param>
        /// <param name="metricValue"></param>
        /// <param name="keyValuePairs">key value pairs to use as values</param>
        /// <param name="tags">key value pairs to use as tags</param>
        /// <returns>true if the metric was recorded, false otherwise</returns>
        public bool Record(string metricName, MetricType metricType, int metricValue, Dictionary<string, string> keyValuePairs, Dictionary<string, string> tags, [CallerFilePath] string callerFilePath = null)
        {
            Logging.LogInfo("Recording metric - name: " + metricName);

            // Each array gets an extra empty entry as its terminator, so an empty dictionary
            // becomes a one-element array.
            KeyValuePair[] keyValuePairsArray = DictionaryToKVPArray(keyValuePairs);
            KeyValuePair[] tagsArray = DictionaryToKVPArray(tags);

            int result = metricsCollector.RecordMetric(
                Path.GetFileNameWithoutExtension(callerFilePath),
                metricName,
                (int)metricType,
                metricValue,
                keyValuePairsArray,
                tagsArray);

            if (result != 0)
            {
                Logging.LogError($"Failed to send metrics - error: {result}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flushes the metrics queued in the collector.
        /// </summary>
        public void Flush()
        {
            // The native result is discarded, so a failed flush is not reported.
            metricsCollector.FlushMetrics();
        }

        /// <summary>
        /// Shutsdown the metric collector
        /// </summary>
        /// <returns>true if the call succeeded, false otherwise</returns>
        public bool Shutdown()
        {
            Logging.LogInfo("Shutting down the metrics collector");

            int result = metricsCollector.ShutdownMetricsCollector();

            if (result == 0)
            {
                // Initialized stays true when shutdown fails.
                Initialized = false;
                return true;
            }

            Logging.LogError($"Failed to shutdown metrics collector - error: {result}");
            return false;
        }

        #endregion

        #region private

        /// <summary>
        /// Callback to be called by the library to trigger a POST towards an endpoint
        /// </summary>
        /// <param name="context">context provided to the initialiation method</param>
        /// <param name="url">url to POST the payload to</param>
        /// <param name="payload">body that needs to be send</param>
        /// <param name="headers">headers to be used in the HTTP request: KeyValuePair entries up to an all-null one</param>
        /// <returns>status code of the response of the HTTP request</returns>
        private int PostCallbackImpl(IntPtr context, string url, string payload, IntPtr headers)
        {
            Logging.LogInfo("Posting metric to endpoint");
            // Returned as-is if anything throws, so the native side sees a failure status.
            int result = 400;
            try
            {
                // Update the created time to the time the data is being sent to the endpoint
                DateTime date = DateTime.UtcNow;
                // Seconds since 1970 from UTC time; it fits an int until 2038.
                TimeSpan diff = date.Subtract(new DateTime(1970, 1, 1));
                int nowInSeconds = (int)diff.TotalSeconds;

                // Rewrites every "created" value of digits in quotes, for example
                // "created":"1600000000" becomes the send time.
                Regex regex = new Regex("(\"created\")\\s*:\\s*\"[\\d]+\"");
                payload = regex.Replace(payload, String.Format("\"created\" : \"{0}\"", nowInSeconds));

                using (HttpRequestMessage request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(url);

                    request.Method = HttpMethod.Post;

                    // A null payload is sent as an empty UTF-8 body.
                    StringContent body = new StringContent(payload ?? "", Encoding.UTF8);

                    // Headers go on the content; an existing header with the same key is removed
                    // first so the native value replaces it.
                    for (KeyValuePair header; (header = Marshal.PtrToStructure<KeyValuePair>(headers)).Key != null; headers += Marshal.SizeOf<KeyValuePair>())
                    {
                        if (body.Headers.Contains(header.Key))
                        {
                            body.Headers.Remove(header.Key);
                        }

                        body.Headers.Add(header.Key, header.Value);
                    }

                    request.Content = body;

                    // Blocks the native caller's thread until the response arrives.
                    var response = httpClient.SendAsync(request).Result;

                    if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                        response.StatusCode == System.Net.HttpStatusCode.Created ||
                        response.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                        Logging.LogDebug("Metrics sent to the endpoint");
                    }
                    else
                    {
                        Logging.LogDebug($"Metrics was not sent to the endpoint, response: {response.StatusCode}");
                    }
                    // Any received status is returned, including non-success codes; only an
                    // exception yields 400.
                    result = (int)response.StatusCode;
                }
            }
            catch(Exception ex)
            {
                Logging.LogDebug("Unhandled exception when trying to send a metric to " + url);
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            return result;
        }

        /// <summary>
        /// Callback to be called by the library to output log
        /// </summary>
        /// <param name="context">context provided to the initialiation method</param>
        /// <param name="logLevel">log level of the message</param>
        /// <param name="message">message to log</param>
        private void LogCallbackImpl(IntPtr context, int logLevel, string message)
        {
            // Native levels are assumed to share Logging.LogLevel's numbering; unknown values log
            // as Info.
            switch (logLevel)
            {
                case (int)Logging.LogLevel.Debug:
                    Logging.LogDebug(message);
                    break;
                case (int)Logging.LogLevel.Info:
                    Logging.LogInfo(message);
                    break;
                case (int)Logging.LogLevel.Warning:
                    Logging.Log(message, Logging.LogLevel.Warning);
                    break;
                case (int)Logging.LogLevel.Error:
                    Logging.LogError(message);
                    break;
                case (int)Logging.LogLevel.Alert:
                    Logging.Log(message, Logging.LogLevel.Alert, "no context");
                    break;
                default:
                    Logging.LogInfo(message);
                    break;
            }
        }

        /// <summary>
        /// Converts a dictionary of strings to an array of KeyValuePair compatible with the wrapper
        /// </summary>
        /// <param name="keyValuePairs">dictionary to convert</param>
        /// <returns>array of KeyValuePair</returns>
        private KeyValuePair[] DictionaryToKVPArray(Dictionary<string, string> keyValuePairs)
        {
            List<KeyValuePair> listKeyValuePair = new List<KeyValuePair>();

            // Throws on a null dictionary.
            foreach (var keyValue in keyValuePairs)
            {
                listKeyValuePair.Add(new KeyValuePair() { Key = keyValue.Key, Value = keyValue.Value });
            }

            // Mandatory termination
            listKeyValuePair.Add(new KeyValuePair());

            return listKeyValuePair.ToArray();
        }

        /// <summary>
        /// Add exception information to the specified metrics
        /// </summary>
        /// <param name="metrics"></param>
        /// <param name="ex">The exception</param>
        public void AddException(Dictionary<string, string> metrics, Exception ex)
        {
            // Overwrites any existing "exception" entry; ex must not be null.
            metrics["exception"] = ex.ToString();
        }
        #endregion
    }
}
