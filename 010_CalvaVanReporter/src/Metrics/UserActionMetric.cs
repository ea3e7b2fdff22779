/*
 * Reports a user action in the performance category, using the action text as both the metric name
 * and the event_type that is sent.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public class UserActionMetric : Metric
    {
        public UserActionMetric(Component component, string userAction, double timeToProcessUserAction)
            : base(component)
        {
            // The metric name is the caller's action text, so that text is the name passed to the
            // store's Record call.
            this.Name = userAction;
            this.EventType = EventType.UserAction;

            this.UserAction = userAction;
            this.TimeToProcessUserAction = timeToProcessUserAction;
        }

        public override string Name { get; }

        public override string Category => "bfo_performance";

        public override EventType EventType { get; }

        public Result Result { get; set; }

        public string ResultDetails { get; set; }

        private string UserAction { get; set; }

        private double TimeToProcessUserAction { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("result", this.Result.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.ResultDetails));
            // total_time and time_1 carry the same double, formatted by ToString for the current
            // culture.
            data.Add("total_time", this.TotalTime().ToString());
            // Replaces the base value UserAction with the action text; the indexer is needed
            // because Add would throw on this existing key.
            data["event_type"] = this.UserAction;
            data["time_1"] = this.TimeToProcessUserAction.ToString();
        }

        private double TotalTime()
        {
            return this.TimeToProcessUserAction;
        }
    }
}
