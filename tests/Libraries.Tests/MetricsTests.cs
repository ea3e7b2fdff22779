/*
 * Checks MetricsService against the server's metrics intake: metrics recorded and then sent once
 * the service starts, metrics recorded from many tasks at once, and a single metric sent straight
 * to the JSON intake. xunit builds a new instance for each test, so the constructor writes both
 * intake URLs into the registry before each one. Each test finds its records at the intake by a
 * metric's EventGuid, waiting up to 20 s for each.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
            // Recorded before Start; the record only reaches the intake through the flush that
            // Start begins.
            service.RecordSingleMetric(first);
            service.Start(1);
            var payload = MetricsIntake.WaitFor("gen204_sync_record", first.EventGuid.ToString());

            // A metric another add-in records after that flush goes with its own flush.
            var second = new UserActionMetric(Component.Excel, "SaveToBox", 2);
            var other = new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Excel);
            other.RecordSingleMetric(second);
            other.Start(1);
            var nextPayload = MetricsIntake.WaitFor("gen204_sync_record", second.EventGuid.ToString());
            // Both services are stopped only after both payloads have arrived.
            service.Stop();
            other.Stop();

            Assert.NotEmpty((string)payload["header"]["dusr"]);
            Assert.Equal("BoxForOffice", (string)payload["header"]["dapp"]);
            // Single also proves the guid appears in exactly one record of the payload.
            var record = payload["records"].Single(r => (string)r["values"]["event_guid"] == first.EventGuid.ToString());
            Assert.Equal("OpenFromBox", (string)record["name"]);
            Assert.Equal("Word", (string)record["values"]["office_app"]);
            Assert.NotNull(nextPayload);
        }

        [Fact]
        public void MetricsRecordedAtOnceAreFlushedToTheIntake()
        {
            // As in an add-in: each act records its metric on its own task, while other threads allocate;
            // once the first act has set the service up, the others start together.
            var calvaVan = new CalvaVan.Wrappers.Implementation.CalvaVan();
            var service = new MetricsService(calvaVan, Component.PowerPoint);
            // Raising the pool's minimum lets all 99 waiting tasks get threads at once instead of
            // being added slowly.
            ThreadPool.SetMinThreads(100, 100);
            var metrics = Enumerable.Range(1, 100).Select(i => new UserActionMetric(Component.PowerPoint, "RecordedAtOnce", i)).ToList();
            using (var recording = new CancellationTokenSource())
            {
                // Keeps allocating 64 KB at a time until recording ends, so the garbage collector
                // runs while metrics are recorded.
                var allocating = Task.Run(() =>
                {
                    while (!recording.IsCancellationRequested)
                    {
                        var garbage = new byte[64][];
                        for (var i = 0; i < garbage.Length; i++)
                        {
                            garbage[i] = new byte[1024];
                        }
                    }
                });
                // The first metric is recorded alone so the service is set up before the rest
                // start.
                service.RecordSingleMetric(metrics[0]);
                var go = new ManualResetEventSlim();
                // Each task blocks on go; the 500 ms sleep lets them reach Wait, and Set releases
                // them together.
                var acts = metrics.Skip(1).Select(metric => Task.Run(() => { go.Wait(); service.RecordSingleMetric(metric); })).ToArray();
                Thread.Sleep(500);
                go.Set();
                Task.WaitAll(acts);
                recording.Cancel();
                allocating.Wait();
            }

            // Each act's Init, Record and Shutdown run one act at a time: the collector's data file
            // holds every metric, and no session is left open for the flush.
            var data = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MetricsConfig.BoxForOfficeMetricsFolder, MetricsConfig.MetricsDatabaseFileName).Replace('\\', '/'));
            // Only metrics whose guid is in the collector's data file count; the check below needs
            // all 100.
            var recorded = metrics.Where(metric => data.Contains(metric.EventGuid.ToString())).ToList();
            // Shows no collector session was left open after the concurrent recording, before the
            // flush starts.
            Assert.False(calvaVan.Initialized);
            service.Start(1);
            var missing = recorded.Where(metric => MetricsIntake.WaitFor("gen204_sync_record", metric.EventGuid.ToString()) == null).ToList();
            service.Stop();

            Assert.Equal(metrics.Count, recorded.Count);
            Assert.Empty(missing);
        }

        [Fact]
        public void SingleMetricIsSentToTheJsonIntake()
        {
            var metric = new UserActionMetric(Component.Excel, "ShareFromBox", 3);
            // Sent directly, without Start; the JSON intake receives an array, and the metric is
            // its first element.
            new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Excel).SendSingleMetric(metric);

            var payload = MetricsIntake.WaitFor("gen204_json_record", metric.EventGuid.ToString());

            Assert.Equal("ShareFromBox", (string)payload[0]["event_type"]);
            Assert.Equal("Excel", (string)payload[0]["office_app"]);
        }
    }
}
