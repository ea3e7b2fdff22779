/*
 * Binds the 32-bit native collector with the same four exports as the 64-bit binding; CalvaVan's
 * parameterless constructor picks it when the process is not 64-bit. Each method passes its
 * arguments straight to the import and returns the native int unchanged.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CalvaVan.Wrappers.Interfaces;

namespace CalvaVan.Wrappers.Implementation
{
    internal class MetricsCollector_x86 : IMetricsCollector
    {
        #region Dll functions headers

        /// <summary>
        /// Differs from the 64-bit library name only by lacking the 64 suffix, and is looked up in
        /// this assembly's directory.
        /// </summary>
        private const string metricsDLLPath = "MetricsCollector.dll";

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitializeMetricsCollector"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int InitializeMetricsCollector_x86(NativeMetricsConfiguration configuration);

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RecordMetric"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int RecordMetric_x86(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags);

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ShutdownMetricsCollector"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int ShutdownMetricsCollector_x86();

        [DllImport(metricsDLLPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FlushMetrics"), DefaultDllImportSearchPathsAttribute(DllImportSearchPath.AssemblyDirectory)]
        private static extern int FlushMetrics_x86();
        #endregion

        public int FlushMetrics()
        {
            return FlushMetrics_x86();
        }

        public int InitializeMetricsCollector(MetricsConfiguration configuration)
        {
            // The strings are copied to native memory for the call and freed by Pass once it
            // returns.
            return NativeMetricsConfiguration.Pass(configuration, InitializeMetricsCollector_x86);
        }

        public int RecordMetric(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags)
        {
            // Each array must end with an all-null KeyValuePair, which CalvaVan appends as the
            // terminator.
            return RecordMetric_x86(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
        }

        public int ShutdownMetricsCollector()
        {
            return ShutdownMetricsCollector_x86();
        }
    }
}
