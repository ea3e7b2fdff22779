using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Word.Tests
{
    /// <summary>
    /// The document add-in started inside the Office host stand-in as `bash start.sh word` does,
    /// against the stand-in server (BOX_STUB_SERVER), each start in its own process and home folder.
    /// </summary>
    public class StartJobs
    {
        internal static readonly string Server = Environment.GetEnvironmentVariable("BOX_STUB_SERVER") ?? "http://127.0.0.1:18765";
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StartJobs).Assembly.Location), "../../../.."));
        internal static readonly string AddIn = Path.Combine(Root, "007_BoxBackstageUtils/bin/Debug/Box.Word.AddIn.dll");
        private readonly string home = Path.Combine(Path.GetTempPath(), "word-tests-" + Guid.NewGuid().ToString("N"));

        internal static void PointAtServer()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box for Office"))
            {
                key.SetValue("ApiBaseURL", Server + "/2.0");
                key.SetValue("OAuthBaseURL", Server + "/oauth2");
                key.SetValue("AuthorizeURL", Server + "/api/oauth2/authorize");
            }
        }

        /// <summary>One start of the host with the add-in: runs the commands, then quits; returns what the host printed.</summary>
        private string Start(params string[] commands)
        {
            PointAtServer();
            var info = new ProcessStartInfo("mono", "stubs/OfficeHost/bin/Debug/OfficeHost.exe word " + AddIn)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (var host = Process.Start(info))
            {
                var output = new StringBuilder();
                foreach (var command in commands.Concat(new[] { "quit" }))
                {
                    host.StandardInput.WriteLine(command);
                    // A command ends with "ok" or an error; one that opened a dialog ends when the dialog does ("done").
                    var dialog = false;
                    string line;
                    while ((line = host.StandardOutput.ReadLine()) != null)
                    {
                        output.AppendLine(line);
                        dialog |= line.StartsWith("dialog ");
                        if (line.StartsWith("error") || (dialog ? line.StartsWith("done") : line == "ok"))
                        {
                            break;
                        }
                    }
                }
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(60000));
                return output.ToString();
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
            var login = Control(Start("press SignIn", "controls"), "UserLogin");
            Assert.Equal("visible", login[1]);
            Assert.Contains("@", login[2]);
            Assert.Equal(login, Control(Start("controls"), "UserLogin"));
        }
    }

    /// <summary>Word with the add-in loaded in this process (an add-in loads once per process) and signed in.</summary>
    public sealed class SignedInWord : IDisposable
    {
        public readonly OfficeHost Host = new OfficeHost();

        public SignedInWord()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "word-tests-" + Guid.NewGuid().ToString("N")));
            StartJobs.PointAtServer();
            Host.Load("word", StartJobs.AddIn);
            Host.Press("SignIn");
            // The sign-in dialog closes itself once the token is in; the ribbon then hides Sign in.
            for (var i = 0; i < 300 && Host.Controls().Single(c => c.Id == "SignIn").Visible; i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// The document jobs, from the ribbon and the host's own acts; the add-in's dialogs are driven
    /// through their own controls, the server is read through its admin endpoints.
    /// </summary>
    public class DocumentJobs : IClassFixture<SignedInWord>
    {
        private readonly OfficeHost host;

        public DocumentJobs(SignedInWord word)
        {
            host = word.Host;
        }

        private Microsoft.Office.Interop.Word.Document Active => host.WordApplication.ActiveDocument;

        private static string Admin(string what, byte[] body = null)
        {
            using (var web = new WebClient())
            {
                var url = StartJobs.Server + "/admin/" + what;
                return body == null ? web.DownloadString(url) : Encoding.UTF8.GetString(web.UploadData(url, body));
            }
        }

        /// <summary>The file's JSON on the server, or null when it is not there.</summary>
        private static string OnServer(string name)
        {
            try
            {
                return Admin("find?path=/" + name).ToLowerInvariant();
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static string Sha1(string path)
        {
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>A document put on the server, opened from the cloud through the open picker.</summary>
        private string OpenFromCloud(string text)
        {
            var name = "doc-" + Guid.NewGuid().ToString("N") + ".docx";
            Admin("upload?parent=0&user=20001&name=" + name, Encoding.UTF8.GetBytes(text));
            host.Press("OpenFromBox");
            host.Wait("ItemListView", name);
            host.Select("ItemListView", name);
            host.Click("ButtonOpen");
            // Open once the add-in takes the document for a cloud one: its ribbon offers View online.
            WaitUntil(() => host.WordApplication.Documents.Count > 0 && Active.Name == name && host.Controls().Single(c => c.Id == "ViewOnBox").Visible);
            return name;
        }

        [Fact]
        public void OpenFromTheCloudOpensTheDownloadedDocument()
        {
            OpenFromCloud("first line\n");
            Assert.Equal("first line\n", File.ReadAllText(Active.FullName));
            host.Close();
        }

        [Fact]
        public void SaveToTheCloudUploadsALocalDocument()
        {
            var path = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N") + ".docx");
            File.WriteAllText(path, "local\n");
            host.OpenDocument(path);
            var name = "saved-" + Guid.NewGuid().ToString("N");
            host.Press("SaveToBox");
            host.Type("fileNameTextBox", name);
            host.Click("saveButton");
            WaitUntil(() => OnServer(name + ".docx") != null);
            Assert.Contains(Sha1(path), OnServer(name + ".docx"));
            host.Close();
        }

        [Fact]
        public void HostSaveOfACloudDocumentUploadsANewVersion()
        {
            var name = OpenFromCloud("version 1\n");
            host.Edit("version 2");
            host.Save();
            var saved = Sha1(Active.FullName);
            WaitUntil(() => OnServer(name).Contains(saved));
            host.Close();
        }

        [Fact]
        public void ClosingAChangedCloudDocumentAsksAndYesUploads()
        {
            var name = OpenFromCloud("before\n");
            var path = Active.FullName;
            var open = host.WordApplication.Documents.Count;
            host.Edit("after");
            host.Close();
            host.Click("buttonOne");
            WaitUntil(() => host.WordApplication.Documents.Count < open);
            Assert.Contains(Sha1(path), OnServer(name));
        }
    }
}
