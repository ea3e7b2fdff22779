/*
 * Reports a crash with its outcome, details and elapsed time in the performance category.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System;
    using System.Collections.Generic;
    using System.Web;

    public class CrashesMetric : Metric
    {
        public CrashesMetric(Component component)
            : base(component)
        {
        }

        public override string Name => "Crashes";

        public override string Category => "bfo_performance";

        public override EventType EventType => EventType.Crash;

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        public TimeSpan ElapsedTime { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // Whole milliseconds, truncated: an elapsed time of 2000.9 ms is sent as 2000.
            data.Add("total_time", ((int)this.ElapsedTime.TotalMilliseconds).ToString());
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
        }
    }
}
