/*
 * Event payload carrying a boolean outcome, details text, total time and the EventType it
 * concerns; all properties stay settable after construction.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System;

    public class MetricsEventArgs : EventArgs
    {
        public MetricsEventArgs(bool result, string resultDetails, double totalTime, EventType action)
        {
            this.Result = result;
            this.ResultDetails = resultDetails;
            this.TotalTime = totalTime;
            this.Action = action;
        }

        public bool Result { get; set; }

        public string ResultDetails { get; set; }

        public double TotalTime { get; set; }

        public EventType Action { get; set; }
    }

}
