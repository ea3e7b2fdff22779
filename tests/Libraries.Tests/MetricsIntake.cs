using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share one registry key and one intake: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Libraries.Tests
{
    /// <summary>
    /// The stand-in server's metrics intake (BOX_STUB_SERVER) and the settings that point the code at it.
    /// </summary>
    internal static class MetricsIntake
    {
        internal static readonly string Server = Environment.GetEnvironmentVariable("BOX_STUB_SERVER") ?? "http://127.0.0.1:18765";

        internal static void SetSetting(string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box for Office"))
            {
                key.SetValue(name, value);
            }
        }

        internal static void PointMetricsAtServer()
        {
            SetSetting("MetricsCollectionURL", Server + "/metrics/index.php?rm=gen204_sync_record");
            SetSetting("MetricsJsonURL", Server + "/metrics/index.php?rm=gen204_json_record");
        }

        /// <summary>
        /// The body of the first record of kind rm holding text, waiting up to 20 s; null if none came.
        /// </summary>
        internal static JToken WaitFor(string rm, string text)
        {
            using (var client = new HttpClient())
            {
                for (var i = 0; i < 100; i++)
                {
                    var body = JArray.Parse(client.GetStringAsync(Server + "/metrics/received").Result)
                        .Where(r => (string)r["rm"] == rm && ((string)r["body"]).Contains(text))
                        .Select(r => JToken.Parse((string)r["body"])).FirstOrDefault();
                    if (body != null)
                    {
                        return body;
                    }

                    Thread.Sleep(200);
                }
            }

            return null;
        }
    }
}
