/*
 * Reports the outcome of each auto-upgrade stage as one metric: the versions check, download,
 * unzip, install and final result each carry a status whose member name is sent. Only the download
 * stage has the extra CACHED status. Canary fields and the framework version are sent along with
 * the stages.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System.Collections.Generic;
    using System.Web;

    public enum UpgradeStageStatus
    {
        NOT_CHECKED,
        PASSED,
        FAILED
    };

    public enum DownloadStageStatus
    {
        NOT_CHECKED,
        PASSED,
        FAILED,
        CACHED
    };

    public class AutoUpgradeMetric : Metric
    {
        public AutoUpgradeMetric()
            : base(Component.AutoUpgrade)
        {
        }

        public override string Name => "AutoUpgrade";

        public override string Category => "bfo_metrics_autoupgrade";

        public override EventType EventType => EventType.Upgrade;

        /// <summary>
        /// Any stage that is never set stays NOT_CHECKED, the zero value of both status enums.
        /// </summary>
        public UpgradeStageStatus Versions_Check { get; set; }

        public DownloadStageStatus Download_Artifact { get; set; }

        public UpgradeStageStatus Unzip_Artifact { get; set; }

        public UpgradeStageStatus Install_Upgrade { get; set; }

        public UpgradeStageStatus Upgrade_Succeded { get; set; }

        public string Details { get; set; }

        public string Current_Canary { get; set; }

        public string Previous_Canary { get; set; }

        public string Canary_Url { get; set; }

        protected override void AddCustomData(Dictionary<string, string> data)
        {
            data.Add("event_time", this.Created.ToString());
            data.Add("versions_check", this.Versions_Check.ToString());
            data.Add("download_artifact", this.Download_Artifact.ToString());
            data.Add("unzip_artifact", this.Unzip_Artifact.ToString());
            data.Add("upgrade_installation", this.Install_Upgrade.ToString());
            data.Add("upgrade_succeed", this.Upgrade_Succeded.ToString());
            data.Add("detail", HttpUtility.JavaScriptStringEncode(this.Details));
            // Canary values are added raw, without the JavaScript encoding used for detail.
            data.Add("current_canary", this.Current_Canary);
            data.Add("previous_canary", this.Previous_Canary);
            data.Add("canary_url", this.Canary_Url);
            // Reads the registry again each time Data is built.
            data.Add("app_fwk_version", MetricsHelper.GetDotNetFwkVersion());
        }
    }
}
