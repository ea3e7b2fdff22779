/*
 * Reports the timing and outcome of an operation, identified by its event type, in the performance
 * category.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public class AssetPerformanceMetric : Metric
    {
        public AssetPerformanceMetric(Component component, EventType metricType)
            : base(component)
        {
            // For example, EventType.Download gives the name DownloadPerformanceMetric.
            this.Name = $"{metricType}PerformanceMetric";
            this.EventType = metricType;
        }

        public override string Name { get; }

        public override string Category => "bfo_performance";

        public override EventType EventType { get; }

        public double TotalTime { get; set; }

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
            // TotalTime is sent as the double's ToString text, unrounded and formatted for the
            // current culture.
            data.Add("total_time", this.TotalTime.ToString());
        }
    }
}
