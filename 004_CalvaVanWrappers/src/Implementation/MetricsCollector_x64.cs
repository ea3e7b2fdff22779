/*
 * Forwards each IMetricsCollector call to the export of the same name in the 64-bit native library
 * and returns its int result unchanged. Only Init does extra work, converting the configuration
 * into its pointer-and-int form first. CalvaVan treats a result of 0 from Init, Record and
 * Shutdown as success.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CalvaVan.Wrappers.Interfaces;

namespace CalvaVan.Wrappers.Implementation
{
    /// <summary>
    /// Binds the 64-bit native collector; a 64-bit process can load only this library, so
    /// CalvaVan picks this class when Environment.Is64BitProcess is true.
    /// </summary>
    internal class MetricsCollector_x64 : IMetricsCollector
    {
        #region Dll functions headers

        /// <summary>
        /// A bare file name: the search-path attributes below make the loader look for it in the
        /// directory of this assembly.
        /// </summary>
        private const string metricsDLLPath = "MetricsCollector64.dll";

        /// <summary>
        /// EntryPoint names the native export, so the managed method can carry the _x64 suffix
        /// without changing which function is bound.
        /// </summary>
        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitializeMetricsCollector"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int InitializeMetricsCollector_x64(NativeMetricsConfiguration configuration);

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RecordMetric"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RecordMetric_x64(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags);

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ShutdownMetricsCollector"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int ShutdownMetricsCollector_x64();

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FlushMetrics"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int FlushMetrics_x64();

        #endregion

        public int FlushMetrics()
        {
            return FlushMetrics_x64();
        }

        public int InitializeMetricsCollector(MetricsConfiguration configuration)
        {
            // Pass builds the pointer form, calls the import with it and frees the copied strings
            // afterwards, whether or not the call throws.
            return NativeMetricsConfiguration.Pass(configuration, InitializeMetricsCollector_x64);
        }

        public int RecordMetric(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags)
        {
            // Both arrays go through as given. CalvaVan ends each with an all-null KeyValuePair as
            // the mandatory terminator, so a direct caller must add one too.
            return RecordMetric_x64(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
        }

        public int ShutdownMetricsCollector()
        {
            return ShutdownMetricsCollector_x64();
        }
    }
}
