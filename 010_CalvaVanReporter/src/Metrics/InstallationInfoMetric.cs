/*
 * Reports installation information under the AutoUpgrade component, with an event type the caller
 * chooses, the creation time and encoded detail text.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public class InstallationInfoMetric : Metric
    {
        public InstallationInfoMetric(EventType type)
            : base(Component.AutoUpgrade)
        {
            this.EventType = type;
        }

        public override string Name => "InstallationInfo";

        public override string Category => "bfo_metrics_autoupgrade";

        public override EventType EventType { get; }

        public string Details { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("event_time", this.Created.ToString());
            data.Add("detail", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
