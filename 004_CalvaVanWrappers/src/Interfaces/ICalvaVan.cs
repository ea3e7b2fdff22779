/*
 * Public contract of the metrics wrapper: Init configures the collector, the Record overloads log
 * metrics, and Flush and Shutdown act on the collector afterwards.
 */
using CalvaVan.Wrappers.Implementation;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CalvaVan.Wrappers.Interfaces
{
    public interface ICalvaVan
    {
        bool Initialized { get; }

        MetricsConfiguration MetricsConfiguration { get; }

        void AddException(Dictionary<string, string> metrics, Exception ex);
        bool Init(MetricsConfiguration configuration);
        bool Shutdown();
        void Flush();

        /// <summary>
        /// The compiler fills callerFilePath with the caller's source path. CalvaVan cuts it to the
        /// file name without its extension and sends that as the module name.
        /// </summary>
        bool Record(string metricName, [CallerFilePath] string callerFilePath = null);

        bool Record(string metricName, Dictionary<string, string> keyValuePairs, [CallerFilePath] string callerFilePath = null);

        bool Record(string metricName, MetricType metricType, int metricValue, [CallerFilePath] string callerFilePath = null);

        bool Record(string metricName, MetricType metricType, int metricValue, Dictionary<string, string> keyValuePairs, [CallerFilePath] string callerFilePath = null);

        bool Record(string metricName, MetricType metricType, int metricValue, Dictionary<string, string> keyValuePairs, Dictionary<string, string> tags, [CallerFilePath] string callerFilePath = null);
    }
}
