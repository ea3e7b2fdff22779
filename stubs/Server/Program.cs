// Stand-in server: one HttpListener on 127.0.0.1 for the cloud file service, its sign-in page, the metrics intake and the upgrade feed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    /// <summary>One request: what came in and the helpers that answer it.</summary>
    public class Call
    {
        public HttpListenerContext Ctx;
        public string Method => Ctx.Request.HttpMethod;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        byte[] body;

        public byte[] Body
        {
            get
            {
                if (body == null)
                {
                    var ms = new MemoryStream();
                    Ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                return body;
            }
        }

        public string BodyText => Encoding.UTF8.GetString(Body);
        public string Header(string name) => Ctx.Request.Headers[name];
        public string Q(string name) => Query.TryGetValue(name, out var v) ? v : null;

        public JObject Json()
        {
            try
            {
                return string.IsNullOrWhiteSpace(BodyText) ? new JObject()
                    : JsonConvert.DeserializeObject<JObject>(BodyText, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException) { return null; }
        }

        public Dictionary<string, string> Form()
        {
            return BodyText.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')),
                              p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        }

        public void Send(int status, byte[] data, string contentType)
        {
            var r = Ctx.Response;
            r.StatusCode = status;
            r.ContentType = contentType;
            r.ContentLength64 = data.Length;
            if (data.Length > 0) r.OutputStream.Write(data, 0, data.Length);
            r.OutputStream.Close();
        }

        public void Text(int status, string text) => Send(status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
        public void Send(int status, JToken json) => Send(status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json");

        public void Redirect(string url)
        {
            Ctx.Response.Headers["Location"] = url;
            Send(302, new byte[0], "text/plain");
        }
    }

    public static class Program
    {
        public static string DataFolder;
        public static string BaseUrl;
        static readonly object MetricsLock = new object();

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Server.exe <port> <dataFolder> [seedFolder]");
                return 2;
            }
            BaseUrl = "http://127.0.0.1:" + int.Parse(args[0]);
            DataFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(DataFolder);
            ThreadPool.SetMinThreads(64, 64);
            Cloud.Start(args.Length > 2 ? args[2] : null);

            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Console.WriteLine("listening on " + BaseUrl + "/, data in " + DataFolder);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var call = new Call { Ctx = ctx, Path = ctx.Request.Url.AbsolutePath };
            var query = ctx.Request.Url.Query.TrimStart('?');
            foreach (var p in query.Split('&').Where(p => p.Length > 0))
            {
                var kv = p.Split(new[] { '=' }, 2);
                call.Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            try
            {
                Console.WriteLine(call.Method + " " + ctx.Request.Url.PathAndQuery);
                if (ctx.Request.HasEntityBody) _ = call.Body; // read it all before any answer, also an early 401
                Route(call);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { call.Send(500, Cloud.Error(500, "internal_server_error", ex.Message)); } catch { }
            }
        }

        static void Route(Call c)
        {
            var p = c.Path.TrimEnd('/');
            if (p == "" && c.Method == "GET") c.Text(200, "ok");
            else if (p == "/metrics/index.php" && c.Method == "POST") Metric(c);
            else if (p == "/metrics/received" && c.Method == "GET") c.Send(200, ReadMetrics());
            else if (p.StartsWith("/upgrades/") || p.StartsWith("/admin/upgrades/")) Upgrades.Handle(c, p);
            else if (p == "/metrics/received" && c.Method == "DELETE")
            {
                lock (MetricsLock) File.Delete(MetricsFile);
                c.Text(200, "");
            }
            else if (!Cloud.Handle(c)) c.Send(404, Cloud.Error(404, "not_found", "No route for " + c.Method + " " + c.Path));
        }

        static string MetricsFile => Path.Combine(DataFolder, "metrics.json");

        static JArray ReadMetrics()
        {
            lock (MetricsLock)
                return File.Exists(MetricsFile) ? JArray.Parse(File.ReadAllText(MetricsFile)) : new JArray();
        }

        // Keeps each record the add-in posts (native collector flush or json record), in arrival order.
        static void Metric(Call c)
        {
            var rm = c.Q("rm");
            if (rm != "gen204_sync_record" && rm != "gen204_json_record")
            {
                c.Send(400, Cloud.Error(400, "bad_request", "unknown rm"));
                return;
            }
            var headers = new JObject();
            foreach (string h in c.Ctx.Request.Headers) headers[h] = c.Ctx.Request.Headers[h];
            lock (MetricsLock)
            {
                var all = ReadMetrics();
                all.Add(new JObject { ["rm"] = rm, ["body"] = c.BodyText, ["headers"] = headers });
                File.WriteAllText(MetricsFile, all.ToString());
            }
            c.Text(200, "");
        }
    }
}
