using CalvaVan.Wrappers.Implementation;
using System;
using System.Collections.Generic;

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
}
