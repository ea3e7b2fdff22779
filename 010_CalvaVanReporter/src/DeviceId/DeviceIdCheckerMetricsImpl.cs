/*
 * Reports device id events by turning each callback into a private DeviceIdMetric and sending it
 * straight to the HTTP endpoint through MetricsService.SendSingleMetricAsync, without going
 * through the local store. Each callback also carries the caller's source file path, which the
 * compiler fills in through CallerFilePath, and that path ends up in result_details. The component
 * comes from the service passed in, so the checker reports under whichever component that service
 * was built for.
 */
namespace CalvaVan.Reporter.DeviceId
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using Box.Desktop.DeviceId;
    using Box.GlobalLibrary;
    using CalvaVan.Reporter.Metrics;
    using Microsoft.Win32;

    public class DeviceIdCheckerMetricsImpl : DeviceIdCheckerMetrics
    {
        /// <summary>
        /// Used only for its Component and its direct send, and neither of these needs Start to
        /// have run.
        /// </summary>
        private readonly MetricsService metricsService;

        public DeviceIdCheckerMetricsImpl(MetricsService metricsService)
        {
            this.metricsService = metricsService;
        }

        /// <summary>
        /// The previous id becomes result, and the caller's file path, filled in by the compiler,
        /// becomes result_details.
        /// </summary>
        public override void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null)
        {
            this.RecordMetric(EventType.DeviceIdChanged, oldDeviceId, filePath);
        }

        public override void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null)
        {
            this.RecordMetric(EventType.DeviceIdError, errorInfo, filePath);
        }

        public override void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null)
        {
            // The result is the registry installation id, or a freshly generated GUID when that
            // value can't be read.
            this.RecordMetric(EventType.DeviceIdNew, MetricsHelper.GetInstallationId(), filePath);
        }

        public override void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null)
        {
            this.RecordMetric(EventType.DeviceIdNewerVersionFound, "", filePath);
        }

        /// <summary>
        /// The caller's file path arrives here as details; the empty defaults apply only when a
        /// caller leaves these arguments out.
        /// </summary>
        private void RecordMetric(EventType type, string result = "", string details = "")
        {
            DeviceIdMetric recordedMetric = new DeviceIdMetric(this.metricsService.Component, type)
            {
                Result = result,
                Details = details,
            };

            // Fire and forget: the log line below is written before the request finishes, so it
            // does not mean the metric was delivered.
            this.metricsService.SendSingleMetricAsync(recordedMetric);
            Logging.LogInfo($"Recorded {recordedMetric.EventType} metric.");
        }

        private class DeviceIdMetric : Metric
        {
            public DeviceIdMetric(Component component, EventType type)
            : base(component)
            {
                this.EventType = type;
            }

            public override string Name => "DeviceId";

            public override string Category => "bfo_performance";

            public override EventType EventType { get; }

            public string Result { get; set; }

            public string Details { get; set; }

            protected override void AddCustomData(Dictionary<string, string> data)
            {
                // Both strings are added as given, without the JavaScript encoding that most other
                // metrics apply.
                data.Add("result", this.Result.ToString());
                data.Add("result_details", this.Details.ToString());
            }
        }
    }
}
