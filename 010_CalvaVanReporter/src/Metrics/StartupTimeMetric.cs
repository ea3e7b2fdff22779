/*
 * Reports startup time and outcome in the performance category, with fixed extra timing slots.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System;
    using System.Collections.Generic;
    using System.Web;

    public class StartupTimeMetric : Metric
    {
        public StartupTimeMetric(Component component)
            : base(component)
        {
        }

        public override string Name => "StartupTime";

        public override string Category => "bfo_performance";

        public override EventType EventType => EventType.Startup;

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        public TimeSpan ElapsedTime { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // Truncated whole milliseconds: 1234.9 ms is sent as 1234, both as total_time and as
            // time_1.
            int elapsedMilliseconds = (int)this.ElapsedTime.TotalMilliseconds;
            data.Add("total_time", elapsedMilliseconds.ToString());
            data.Add("time_1", elapsedMilliseconds.ToString());
            // Slots time_2 to time_5 are always zero; only one timing is measured.
            data.Add("time_2", "0");
            data.Add("time_3", "0");
            data.Add("time_4", "0");
            data.Add("time_5", "0");
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
        }
    }
}
