/*
 * Reports one auto-upgrade error, always under the AutoUpgrade component and the UpgradeError
 * event type, together with the creation time and encoded detail text.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public class AutoUpgradeErrorMetric : Metric
    {
        public AutoUpgradeErrorMetric()
            : base(Component.AutoUpgrade)
        {
        }

        public override string Name => "AutoUpgradeError";

        public override string Category => "bfo_metrics_autoupgrade";

        public override EventType EventType => EventType.UpgradeError;

        public string Details { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // event_time repeats Created, the Unix seconds that the base class already sends as
            // created.
            data.Add("event_time", this.Created.ToString());
            data.Add("detail", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
