/*
 * Shared constants for the metrics service: timing limits, file and folder names, registry
 * locations and the name of the machine-wide mutex.
 */
namespace CalvaVan.Reporter
{
    using System;

    public class MetricsConfig
    {
        /// <summary>
        /// Upper bound and default for the flush interval.
        /// </summary>
        public static readonly TimeSpan SendMetricIntervalMinutes = TimeSpan.FromMinutes(60);
        /// <summary>
        /// How long a record, flush or database setup waits for the cross-process mutex before
        /// giving up.
        /// </summary>
        public static readonly TimeSpan WaitIntervalMinutes = TimeSpan.FromMinutes(1);
        /// <summary>
        /// The shorter wait used by Stop, so that shutting down does not hang on another holder.
        /// </summary>
        public static readonly TimeSpan ShutdownWaitInterval = TimeSpan.FromMilliseconds(500);

        public const string MetricsDatabaseFileName = "BoxForOffice_Metrics.db";
        public const string ApplicationId = "Box For Office";
        public const string ApplicationName = "BoxForOffice";
        public const string BoxForOfficeMetricsFolder = @"Box\Box for Office\Metrics";
        public const string BoxForOfficeRegistryLocation = @"Software\Box\Box for Office";
        public const string InstallationIdRegistryKey = "InstallationId";
        public const string EnvironmentRegistryKey = "Environment";
        public const string DefaultEnvironment = "Prod";
        public const string DevEnvironment = "Dev";
        /// <summary>
        /// The Global prefix makes this named mutex shared across all sessions on the machine, so
        /// processes serialize their store access through it.
        /// </summary>
        internal const string MetricsMutexId = @"Global\{69F121A3-A6A5-4FBA-868E-A9C354687FFD}";
    }
}
