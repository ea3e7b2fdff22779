using CalvaVan.Wrappers.Implementation;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CalvaVan.Wrappers
{
    /// <summary>
    /// Marshalled to native code as two strings; an all-null entry ends an array.
    /// </summary>
    public struct KeyValuePair
    {
        public string Key;
        public string Value;
    }

    /// <summary>
    /// Field order and types must match the native configuration layout, since the struct is
    /// marshalled by position.
    /// </summary>
    public struct MetricsConfiguration
    {
        public string DeviceID;             		// The device id, can be null.  Populates the "dusr" value of the header.
        public string ApplicationID;          		// The application/product identifier.  Populates the "daid" value of the header.
        public string ApplicationName;          	// The friendly application name.  Populates the "dapp" value of the header.
        public string ApplicationVersion;           // The application version.  Populates the "dapv" value of the header.
        public string MetricCollectionURL;			// The URL to which the metrics are sent
        public string MetricDataPath;				// Fully qualified path to the database file used for offline metrics.  The file does not need to exist, but the folder must exist.
        /// <summary>
        /// The native side keeps calling these, so the delegate objects must stay referenced while
        /// the collector runs.
        /// </summary>
        public Implementation.CalvaVan.PostCallback PostCallback;// Callback function to perform the actual POST of the metric data
        public Implementation.CalvaVan.LogCallback LogCallback;	// Callback function to log
        public IntPtr Context;						// Owner object or handle, can be null
        public int PostIntervalInSeconds;			// The interval in seconds for how often the metrics should be sent.  0 indicates no delay between posts.
        public int InitialPostDelaySeconds;         // The delay before sending metrics at startup
        public int PostMaxRecords;					// Maximum number of metrics that can be POST in a single call.  0 indicates no limit.
        public int DBMaxRecords;					// Maximum number of metrics that can be stored in the local database.  0 indicates no limit.
        public int DisableSender;					// Disable the batch sender.  Metrics can be sent by calling the FlushMetrics function.
    }

    /// <summary>
    /// MetricsConfiguration in the same native layout, pointers and ints only, which is how the
    /// bindings pass it. Mono converts a struct with strings or delegates passed by value into a
    /// temporary and copies that onto the stack with a managed memcpy after the thread has entered
    /// its native state; a collection asking the thread to stop during the copy aborts the process
    /// ("Cannot transition thread ... from STATE_BLOCKING with STATE_POLL"). This form is passed as is.
    /// </summary>
    internal struct NativeMetricsConfiguration
    {
        public IntPtr DeviceID, ApplicationID, ApplicationName, ApplicationVersion, MetricCollectionURL, MetricDataPath;
        public IntPtr PostCallback, LogCallback, Context;
        public int PostIntervalInSeconds, InitialPostDelaySeconds, PostMaxRecords, DBMaxRecords, DisableSender;

        /// <summary>
        /// The strings are copied to native memory that Pass frees once the call has returned
        /// (the native side keeps its own copies); the delegates must still stay referenced.
        /// </summary>
        internal NativeMetricsConfiguration(MetricsConfiguration configuration)
        {
            DeviceID = Marshal.StringToHGlobalAnsi(configuration.DeviceID);
            ApplicationID = Marshal.StringToHGlobalAnsi(configuration.ApplicationID);
            ApplicationName = Marshal.StringToHGlobalAnsi(configuration.ApplicationName);
            ApplicationVersion = Marshal.StringToHGlobalAnsi(configuration.ApplicationVersion);
            MetricCollectionURL = Marshal.StringToHGlobalAnsi(configuration.MetricCollectionURL);
            MetricDataPath = Marshal.StringToHGlobalAnsi(configuration.MetricDataPath);
            PostCallback = configuration.PostCallback == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(configuration.PostCallback);
            LogCallback = configuration.LogCallback == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(configuration.LogCallback);
            Context = configuration.Context;
            PostIntervalInSeconds = configuration.PostIntervalInSeconds;
            InitialPostDelaySeconds = configuration.InitialPostDelaySeconds;
            PostMaxRecords = configuration.PostMaxRecords;
            DBMaxRecords = configuration.DBMaxRecords;
            DisableSender = configuration.DisableSender;
        }

        /// <summary>
        /// Calls the native Init with the configuration in this form, then frees its strings.
        /// </summary>
        internal static int Pass(MetricsConfiguration configuration, Func<NativeMetricsConfiguration, int> initialize)
        {
            NativeMetricsConfiguration nativeConfiguration = new NativeMetricsConfiguration(configuration);
            try
            {
                return initialize(nativeConfiguration);
            }
            finally
            {
                foreach (IntPtr text in new[] { nativeConfiguration.DeviceID, nativeConfiguration.ApplicationID, nativeConfiguration.ApplicationName, nativeConfiguration.ApplicationVersion, nativeConfiguration.MetricCollectionURL, nativeConfiguration.MetricDataPath })
                {
                    Marshal.FreeHGlobal(text);
                }
            }
        }
    }
}
