using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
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
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StartJobs).Assembly.Location), "../../../.."));
        internal static readonly string AddIn = Path.Combine(Root, "003_Box/bin/Debug/Box.Excel.AddIn.dll");
        private readonly string home = Path.Combine(Path.GetTempPath(), "xl-tests-" + Guid.NewGuid().ToString("N"));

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
            var info = new ProcessStartInfo("mono", "stubs/OfficeHost/bin/Debug/OfficeHost.exe excel " + AddIn)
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
                host.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));
                return output;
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
            var next = Start("controls");
            Assert.Equal("hidden", Control(next, "SignIn")[1]);
            Assert.Equal(login, Control(next, "UserLogin"));
        }
    }

    /// <summary>Excel with the add-in loaded in this process (an add-in loads once per process) and signed in.</summary>
    public sealed class SignedInExcel : IDisposable
    {
        public readonly OfficeHost Host = new OfficeHost();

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

        public DocumentJobs(SignedInExcel excel)
        {
            host = excel.Host;
        }

        private static string Admin(string what, byte[] body = null)
        {
            using (var web = new WebClient())
            {
                var url = StartJobs.Server + "/admin/" + what;
                return body == null ? web.DownloadString(url) : Encoding(web.UploadData(url, body));
            }
        }

        private static string Encoding(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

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

        private static string Sha1(byte[] bytes)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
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

        /// <summary>Runs a host act that shows a dialog; `answer` acts on the dialog, on its thread, once it is shown.</summary>
        private static T WithDialog<T>(Func<T> act, string dialog, Func<Form, bool> answer)
        {
            var acting = Task.Run(act);
            Form form = null;
            WaitUntil(() => acting.IsCompleted || (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == dialog && f.Visible)) != null);
            Assert.NotNull(form);
            WaitUntil(() => (bool)form.Invoke(new Func<bool>(() => answer(form))));
            Assert.True(acting.Wait(30000));
            return acting.Result;
        }

        private static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        /// <summary>Picks the item of the picker's list by its name once the folder has loaded.</summary>
        private static bool Pick(Form form, string name)
        {
            var item = ((ListView)Find(form, "ItemListView")).Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name);
            if (item != null)
            {
                item.Selected = true;
            }
            return item != null;
        }

        /// <summary>A workbook put on the server, opened from the cloud through the open picker.</summary>
        private string OpenFromCloud(byte[] content)
        {
            var name = "xl-" + Guid.NewGuid().ToString("N") + ".xlsx";
            Admin("upload?parent=0&user=20001&name=" + name, content);
            WithDialog(() => { host.Press("OpenFromBox"); return 0; }, "FilePickerOpenForm", form => Pick(form, name) && Click(form, "ButtonOpen"));
            WaitUntil(() => host.ExcelApplication.ActiveWorkbook?.Name == name);
            return name;
        }

        private static bool Click(Form form, string button)
        {
            ((Button)Find(form, button)).PerformClick();
            return true;
        }

        [Fact]
        public void OpenFromTheCloudOpensTheDownloadedWorkbook()
        {
            var content = System.Text.Encoding.UTF8.GetBytes("a1=1\n");
            var name = OpenFromCloud(content);
            Assert.Equal(content, File.ReadAllBytes(host.ExcelApplication.ActiveWorkbook.FullName));
            host.Close();
        }

        /// <summary>A local workbook saved to the cloud through the save picker; returns its name there.</summary>
        private string SaveToCloud(string content)
        {
            var path = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N") + ".xlsx");
            File.WriteAllText(path, content);
            host.OpenWorkbook(path);
            var name = "saved-" + Guid.NewGuid().ToString("N");
            WithDialog(() => { host.Press("SaveToBox"); return 0; }, "FilePickerSaveForm", form =>
            {
                Find(form, "fileNameTextBox").Text = name;
                return Click(form, "saveButton");
            });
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
            var saved = Sha1(File.ReadAllBytes(host.ExcelApplication.ActiveWorkbook.FullName));
            WaitUntil(() => OnServer(name).Contains(saved));
            host.Close();
        }

        [Fact]
        public void ClosingAChangedCloudWorkbookAsksAndYesUploads()
        {
            var name = SaveToCloud("d4=4\n");
            var path = host.ExcelApplication.ActiveWorkbook.FullName;
            host.Edit("d5=5");
            Assert.True(WithDialog(() => host.Close(), "BoxMessageBox", form => Click(form, "buttonOne")));
            Assert.Contains(Sha1(File.ReadAllBytes(path)), OnServer(name));
        }
    }
}
