/*
 * Runs the workbook add-in inside the Office host in two ways and checks the results against the
 * server at BOX_STUB_SERVER. StartJobs launches a separate host process for each start, feeds it
 * commands on standard input and reads back its printed lines, including a tab-separated controls
 * listing. SignedInExcel loads the add-in once into this process and signs in, and DocumentJobs
 * shares that one host through the xunit class fixture. DocumentJobs drives the ribbon and the
 * add-in's dialogs, then asks the server's admin endpoints for each file, comparing lowercase
 * SHA-1 hex of local files with the file's JSON there. Every path writes the server's addresses
 * into the registry before the add-in loads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Excel.Tests
{
    /// <summary>
    /// The workbook add-in started inside the Office host stand-in as `bash start.sh excel` does,
    /// against the stand-in server (BOX_STUB_SERVER), each start in its own process and home folder.
    /// </summary>
    public class StartJobs
    {
        internal static readonly string Server = Environment.GetEnvironmentVariable("BOX_STUB_SERVER") ?? "http://127.0.0.1:18765";
        /// <summary>
        /// Four folders above the test assembly's folder; with the assembly in
        /// tests/Excel.Tests/bin/Debug this is the folder that holds tests, stubs and 003_Box,
        /// which the relative paths below depend on.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StartJobs).Assembly.Location), "../../../.."));
        internal static readonly string AddIn = Path.Combine(Root, "003_Box/bin/Debug/Box.Excel.AddIn.dll");
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own home, but the Starts
        /// within one test share it.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "xl-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Called before every host start or load, so the add-in finds the API, OAuth and authorize
        /// URLs of the server in this key.
        /// </summary>
        internal static void PointAtServer()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box for Office"))
            {
                key.SetValue("ApiBaseURL", Server + "/2.0");
                key.SetValue("OAuthBaseURL", Server + "/oauth2");
                key.SetValue("AuthorizeURL", Server + "/api/oauth2/authorize");
            }
        }

        /// <summary>
        /// One start of the host with the add-in: runs the commands one by one, then quits; returns what the host
        /// printed. A command that opens a dialog answers at once and prints "done" when the dialog has ended.
        /// </summary>
        private string Start(params string[] commands)
        {
            PointAtServer();
            // The relative host path only resolves because WorkingDirectory is Root.
            var info = new ProcessStartInfo("mono", "stubs/OfficeHost/bin/Debug/OfficeHost.exe excel " + AddIn)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Removing XDG_DATA_HOME makes per-user data fall back under HOME, so what the add-in
            // keeps, such as its sign-in, stays in this test's folder and carries over to the next
            // Start with the same home.
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (var host = Process.Start(info))
            {
                var output = new System.Text.StringBuilder();
                foreach (var command in commands)
                {
                    host.StandardInput.WriteLine(command);
                    var dialog = false;
                    // Reads until end of stream, a "done:" or "error:" line, or "ok" when no
                    // "dialog " line came for this command; each read line, the ending one
                    // included, is appended. For example, "dialog X", "ok", "done: X" ends only at
                    // "done: X", because the dialog flag set by the first line makes "ok" not
                    // count.
                    for (var line = ""; line != null && !line.StartsWith("done:") && !(line == "ok" && !dialog) && !line.StartsWith("error:"); output.AppendLine(line))
                    {
                        line = host.StandardOutput.ReadLine();
                        dialog |= line?.StartsWith("dialog ") == true;
                    }
                }
                // Closing standard input after "quit" lets ReadToEnd return once the host exits;
                // the test fails if that takes over 60 s.
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Close();
                output.Append(host.StandardOutput.ReadToEnd());
                Assert.True(host.WaitForExit(60000));
                return output.ToString();
            }
        }

        /// <summary>The control's line of the host's `controls` listing: id, visible or hidden, label.</summary>
        private static string[] Control(string output, string id)
        {
            // Last is used so a later listing overrides an earlier one; an id absent from every
            // line makes Last throw.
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
            // The second Start runs with the same home, so its hidden SignIn shows the sign-in
            // from the first Start was kept.
            var login = Control(Start("press SignIn", "controls"), "UserLogin");
            Assert.Equal("visible", login[1]);
            Assert.Contains("@", login[2]);
            Assert.Equal("hidden", Control(Start("controls"), "SignIn")[1]);
        }
    }

    /// <summary>Excel with the add-in loaded in this process (an add-in loads once per process) and signed in.</summary>
    public sealed class SignedInExcel : IDisposable
    {
        public readonly OfficeHost Host = new OfficeHost();

        /// <summary>
        /// The data folder and registry are set before Load, and SignIn is pressed once, so every
        /// test in DocumentJobs starts signed in with empty per-user data.
        /// </summary>
        public SignedInExcel()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "xl-tests-" + Guid.NewGuid().ToString("N")));
            StartJobs.PointAtServer();
            Host.Load("excel", StartJobs.AddIn);
            Host.Press("SignIn");
        }

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// The document jobs, from the ribbon and the host's own acts; the add-in's dialogs are driven
    /// through their own controls, the server is read through its admin endpoints.
    /// </summary>
    public class DocumentJobs : IClassFixture<SignedInExcel>
    {
        private readonly OfficeHost host;

        /// <summary>
        /// The same fixture, and so the same loaded host, is handed to every test here; each test
        /// closes its workbook so the next one starts from the host's other window.
        /// </summary>
        public DocumentJobs(SignedInExcel excel)
        {
            host = excel.Host;
        }

        /// <summary>
        /// Without a body this is a GET; with one, WebClient.UploadData sends a POST. Either way
        /// the reply is returned as text.
        /// </summary>
        private static string Admin(string what, byte[] body = null)
        {
            using (var web = new WebClient())
            {
                var url = StartJobs.Server + "/admin/" + what;
                return body == null ? web.DownloadString(url) : System.Text.Encoding.UTF8.GetString(web.UploadData(url, body));
            }
        }

        /// <summary>The file's JSON on the server, or null when it is not there.</summary>
        private static string OnServer(string name)
        {
            try
            {
                // Lowercased so the lowercase hex from Sha1 can be found in it; an error status
                // raises WebException, read as absent.
                return Admin("find?path=/" + name).ToLowerInvariant();
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static string Sha1(byte[] bytes)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // Hex of the 20-byte hash without dashes, 40 lowercase characters.
                return BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms and fails the test once 30 s have passed.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void OpenFromTheCloudOpensTheDownloadedWorkbook()
        {
            // A fresh name on each run, so files left on the shared server by earlier runs never
            // match.
            var name = "xl-" + Guid.NewGuid().ToString("N") + ".xlsx";
            var content = System.Text.Encoding.UTF8.GetBytes("a1=1\n");
            Admin("upload?parent=0&user=20001&name=" + name, content);
            host.Press("OpenFromBox");
            // The list fills asynchronously, so it is waited for before the item is selected and
            // opened.
            host.Wait("ItemListView", name);
            host.Select("ItemListView", name);
            host.Click("ButtonOpen");
            WaitUntil(() => host.ExcelApplication.ActiveWorkbook?.Name == name);
            Assert.Equal(content, File.ReadAllBytes(host.ExcelApplication.ActiveWorkbook.FullName));
            host.Close();
        }

        /// <summary>A local workbook saved to the cloud through the save picker; returns its name there.</summary>
        private string SaveToCloud(string content)
        {
            var path = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N") + ".xlsx");
            File.WriteAllText(path, content);
            host.OpenWorkbook(path);
            // Typed without extension; the server holds it as name + ".xlsx", which is what is
            // polled and returned.
            var name = "saved-" + Guid.NewGuid().ToString("N");
            host.Press("SaveToBox");
            host.Type("fileNameTextBox", name);
            host.Click("saveButton");
            WaitUntil(() => OnServer(name + ".xlsx") != null);
            Assert.Contains(Sha1(File.ReadAllBytes(path)), OnServer(name + ".xlsx"));
            return name + ".xlsx";
        }

        [Fact]
        public void SaveToTheCloudUploadsALocalWorkbook()
        {
            SaveToCloud("b2=2\n");
            host.Close();
        }

        [Fact]
        public void HostSaveOfACloudWorkbookUploadsANewVersion()
        {
            var name = SaveToCloud("c3=3\n");
            host.Edit("c4=4");
            host.Save();
            // The hash of the file as the host saved it; the server's JSON holds it once the new
            // version is uploaded.
            var saved = Sha1(File.ReadAllBytes(host.ExcelApplication.ActiveWorkbook.FullName));
            WaitUntil(() => OnServer(name).Contains(saved));
            host.Close();
        }

        [Fact]
        public void ClosingAChangedCloudWorkbookAsksAndYesUploads()
        {
            var name = SaveToCloud("d4=4\n");
            // Kept before Close, because afterwards the active workbook is another one.
            var workbook = host.ExcelApplication.ActiveWorkbook;
            host.Edit("d5=5");
            host.Close();
            // Closing a changed cloud workbook opens the add-in's question; buttonOne answers it
            // with yes, and the upload that follows is checked by hash.
            host.Click("buttonOne");
            WaitUntil(() => host.ExcelApplication.ActiveWorkbook != workbook);
            Assert.Contains(Sha1(File.ReadAllBytes(workbook.FullName)), OnServer(name));
        }
    }
}
