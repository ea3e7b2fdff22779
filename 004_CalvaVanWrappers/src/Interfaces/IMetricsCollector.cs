/*
 * One method per native export, each returning the library's int code; where CalvaVan checks that
 * code, 0 means success.
 */
using System.Collections.Generic;

namespace CalvaVan.Wrappers.Interfaces
{
    public interface IMetricsCollector
    {
        int InitializeMetricsCollector(MetricsConfiguration configuration);

        int RecordMetric(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags);

        int ShutdownMetricsCollector();
        int FlushMetrics();
    }
}
