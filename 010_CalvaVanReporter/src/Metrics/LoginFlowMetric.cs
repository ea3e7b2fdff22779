/*
 * Reports which login flow ran, sending its LoginFlow member name as result along with encoded
 * details.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public class LoginFlowMetric : Metric
    {
        public LoginFlowMetric(Component component)
            : base(component)
        {
        }

        public override string Name => "LoginFlow";

        public override string Category => "bfo_performance";

        public override EventType EventType => EventType.LoginFlow;

        public LoginFlow LoginFlow { get; set; }

        public string Details { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            // result carries the flow name rather than a Result value, so IE11 or WebView2 appears
            // there.
            data.Add("result", this.LoginFlow.ToString());
            data.Add("result_details", HttpUtility.JavaScriptStringEncode(this.Details));
        }
    }
}
