/*
 * Contract for the metrics service: Start and Stop run the periodic flush of the local store, the
 * Record methods write metrics into that store, and the Send methods post one metric over HTTP.
 */
namespace CalvaVan.Reporter
{
    using CalvaVan.Reporter.Metrics;
    using System.Net.Http;

    public interface IMetricsService
    {
        bool Initialized { get; }

        Component Component { get; }

        void Start(int sendMetricsIntervalMinutes);

        void Stop();

        void RecordSingleMetricAsync(Metric metricData);

        void RecordSingleMetric(Metric metricData);

        void SendSingleMetricAsync(Metric metricData, HttpClient httpClient = null);

        void SendSingleMetric(Metric metricData, HttpClient httpClient = null);
    }
}
