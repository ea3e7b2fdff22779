using System;
using System.Linq;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;
using Xunit;

namespace Libraries.Tests
{
    public class MetricsTests
    {
        public MetricsTests()
        {
            MetricsIntake.PointMetricsAtServer();
        }

        [Fact]
        public void RecordedMetricsAreFlushedThroughTheNativeCollectorToTheIntake()
        {
            var service = new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Word);
            var first = new UserActionMetric(Component.Word, "OpenFromBox", 1.5);
            service.RecordSingleMetric(first);
            service.Start(1);
            var payload = MetricsIntake.WaitFor("gen204_sync_record", first.EventGuid.ToString());

            // A metric another add-in records after that flush goes with its own flush.
            var second = new UserActionMetric(Component.Excel, "SaveToBox", 2);
            var other = new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Excel);
            other.RecordSingleMetric(second);
            other.Start(1);
            var nextPayload = MetricsIntake.WaitFor("gen204_sync_record", second.EventGuid.ToString());
            service.Stop();
            other.Stop();

            Assert.NotEmpty((string)payload["header"]["dusr"]);
            Assert.Equal("BoxForOffice", (string)payload["header"]["dapp"]);
            var record = payload["records"].Single(r => (string)r["values"]["event_guid"] == first.EventGuid.ToString());
            Assert.Equal("OpenFromBox", (string)record["name"]);
            Assert.Equal("Word", (string)record["values"]["office_app"]);
            Assert.NotNull(nextPayload);
        }

        [Fact]
        public void SingleMetricIsSentToTheJsonIntake()
        {
            var metric = new UserActionMetric(Component.Excel, "ShareFromBox", 3);
            new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Excel).SendSingleMetric(metric);

            var payload = MetricsIntake.WaitFor("gen204_json_record", metric.EventGuid.ToString());

            Assert.Equal("ShareFromBox", (string)payload[0]["event_type"]);
            Assert.Equal("Excel", (string)payload[0]["office_app"]);
        }
    }
}
