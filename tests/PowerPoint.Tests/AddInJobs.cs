using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace PowerPoint.Tests
{
    /// <summary>
    /// Starts the add-in inside the Office host stand-in as `bash start.sh powerpoint` does, against
    /// the stand-in server (BOX_STUB_SERVER), each start in its own process: one user's home folder
    /// holds the stored session between starts.
    /// </summary>
    public partial class AddInJobs : IDisposable
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("BOX_STUB_SERVER") ?? "http://127.0.0.1:18765";
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AddInJobs).Assembly.Location), "../../../.."));
        private readonly string home = Path.Combine(Path.GetTempPath(), "pp-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One start of the host with the add-in: runs the steps, then quits; returns what the host printed.
        /// A step is a command line, or an action the test takes (on the server) once the host has done the commands before it.
        /// </summary>
        private string Start(params object[] steps)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box for Office"))
            {
                key.SetValue("ApiBaseURL", Server + "/2.0");
                key.SetValue("OAuthBaseURL", Server + "/oauth2");
                key.SetValue("AuthorizeURL", Server + "/api/oauth2/authorize");
                key.SetValue("MetricsCollectionURL", Server + "/metrics/index.php?rm=gen204_sync_record");
                key.SetValue("MetricsJsonURL", Server + "/metrics/index.php?rm=gen204_json_record");
            }
            var info = new ProcessStartInfo("mono", "stubs/OfficeHost/bin/Debug/OfficeHost.exe powerpoint 002_Box/bin/Debug/Box.PowerPoint.AddIn.dll")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            var output = new StringBuilder();
            Process host = null;
            // Under Xvfb, Mono now and then fails to open the display at start: the host exits at once, silent, and is started again.
            for (var attempt = 0; attempt < 3 && output.Length == 0; attempt++)
            {
                host = Process.Start(info);
                host.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
                host.BeginOutputReadLine();
                while (output.Length == 0 && !host.HasExited) System.Threading.Thread.Sleep(50);
            }
            using (host)
            {
                foreach (var step in steps)
                {
                    if (step is Action act)
                    {
                        var marker = Guid.NewGuid().ToString();
                        host.StandardInput.WriteLine("echo " + marker);
                        for (var i = 0; i < 600 && !output.ToString().Contains(marker); i++) System.Threading.Thread.Sleep(100);
                        act();
                        continue;
                    }
                    host.StandardInput.WriteLine(step);
                }
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Close();
                var exited = host.WaitForExit(120000);
                Assert.True(exited);
                host.WaitForExit();
                return output.ToString();
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }
        }

        /// <summary>The control's line of the host's `controls` listing: id, visible or hidden, label.</summary>
        private static string[] Control(string output, string id)
        {
            return output.Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Last(c => c[0] == id);
        }

        [Fact]
        public void StartShowsSignInWhileSignedOut()
        {
            var output = Start("controls");
            Assert.Equal(new[] { "SignIn", "visible", "Sign in" }, Control(output, "SignIn"));
            Assert.Equal("hidden", Control(output, "OpenFromBox")[1]);
        }

        [Fact]
        public void SignInShowsTheUserAndLastsToTheNextStart()
        {
            var output = Start(SignedIn, "controls");
            Assert.Equal("hidden", Control(output, "SignIn")[1]);
            Assert.Equal("visible", Control(output, "UserFullName")[1]);
            var login = Control(output, "UserLogin");
            Assert.Equal("visible", login[1]);
            Assert.Contains("@", login[2]);

            // The stored session is encrypted: its access token is not one the service accepts.
            var session = Directory.GetFiles(Path.Combine(home, ".local/share/Box/Box for Office"), "session.xml", SearchOption.AllDirectories).Single();
            var request = WebRequest.Create(Server + "/2.0/users/me");
            request.Headers["Authorization"] = "Bearer " + XDocument.Load(session).Root.Element("AccessToken").Value;
            var denied = Assert.Throws<WebException>(() => request.GetResponse().Dispose());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)denied.Response).StatusCode);

            var next = Start("controls");
            Assert.Equal("hidden", Control(next, "SignIn")[1]);
            Assert.Equal(login, Control(next, "UserLogin"));
        }

        [Fact]
        public void SignOutShowsSignInAgainAndEndsTheSession()
        {
            Start(SignedIn);
            var output = Start("press AccountExpand", "press SignOut", "controls");
            Assert.Equal("visible", Control(output, "SignIn")[1]);
            Assert.Equal("hidden", Control(output, "UserFullName")[1]);
            Assert.Equal("visible", Control(Start("controls"), "SignIn")[1]);
        }
    }
}
