/*
 * Loads the Outlook mail add-in into this test process through an OfficeHost stub and checks its
 * ribbon controls, sign-in and settings dialog. The Outlook fixture is built once for the class:
 * it gives the add-in a private XDG data folder, points its API and OAuth URLs at the stub server
 * through the registry, and then loads the add-in. Every test in AddInJobs, including those in
 * MailJobs, shares that host and so its signed-in state. Tests read controls as id, visibility and
 * label triples, press them on worker tasks when a modal dialog will open, and drive that dialog
 * on its own thread until an answer reports it is done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Outlook.Tests
{
    /// <summary>Outlook with the mail add-in loaded in this process (an add-in loads once per process), as `bash start.sh outlook` starts it.</summary>
    public sealed class Outlook : IDisposable
    {
        /// <summary>
        /// The environment variable overrides the default local stub address.
        /// </summary>
        internal static readonly string Server = Environment.GetEnvironmentVariable("BOX_STUB_SERVER") ?? "http://127.0.0.1:18765";
        /// <summary>
        /// Four levels above the test assembly's folder; the add-in's build output is resolved from
        /// here when loading.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Outlook).Assembly.Location), "../../../.."));
        public readonly OfficeHost Host = new OfficeHost();

        public Outlook()
        {
            // A fresh data folder for each fixture, so sign-in or settings saved by earlier runs
            // don't carry over.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ol-tests-" + Guid.NewGuid().ToString("N")));
            // The URLs are written before Load, so they are in place when the add-in starts.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box for Office"))
            {
                key.SetValue("ApiBaseURL", Server + "/2.0");
                key.SetValue("OAuthBaseURL", Server + "/oauth2");
                key.SetValue("AuthorizeURL", Server + "/api/oauth2/authorize");
            }
            Host.Load("outlook", Path.Combine(Root, "005_Box/bin/Debug/Box.OutLook_AddIn.dll"));
        }

        public void Dispose() => Host.Dispose();
    }

    /// <summary>The start, sign-in and settings jobs, from the ribbons and the host's mail acts; the settings dialog is driven through its own controls.</summary>
    public partial class AddInJobs : IClassFixture<Outlook>
    {
        private readonly OfficeHost host;

        public AddInJobs(Outlook outlook)
        {
            host = outlook.Host;
        }

        /// <summary>
        /// Single fails the test if the id is missing or duplicated; the result is the id,
        /// "visible" or "hidden", and the label.
        /// </summary>
        private string[] Control(string id) => host.Controls().Where(c => c.Id == id).Select(c => new[] { c.Id, c.Visible ? "visible" : "hidden", c.Label }).Single();

        /// <summary>
        /// Polls every 100 ms and fails with "timed out" once 30 seconds have passed.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Presses a ribbon control that shows a dialog; `answer` acts on the dialog, on its thread, until it returns true.</summary>
        private void PressWithDialog(string id, string dialog, Func<Form, bool> answer)
        {
            // The press runs on a worker task because the dialog it opens is modal and would block
            // the test until closed.
            var pressing = Task.Run(() => host.Press(id));
            Form form = null;
            // The dialog is matched by type name and must be visible, so a form that is created
            // but not yet shown is not used.
            WaitUntil(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == dialog && f.Visible)) != null);
            // Invoke runs answer on the form's own thread; a false result polls again, so answer
            // can wait for content that loads later.
            WaitUntil(() => (bool)form.Invoke(new Func<bool>(() => answer(form))));
            // After the dialog closes, the press itself must return within 30 seconds.
            Assert.True(pressing.Wait(30000));
        }

        /// <summary>
        /// Searches nested controls too; Single fails if the name is absent or appears twice.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        private void SignIn()
        {
            // Because the fixture is shared, an earlier test may already have signed in, so the
            // button is pressed only when it still shows.
            if (Control("SignInButton")[1] == "visible")
            {
                host.Press("SignInButton");
            }
            // The sign-in button hiding is the signed-in state that the later assertions and the
            // mail tests rely on.
            WaitUntil(() => Control("SignInButton")[1] == "hidden");
        }

        [Fact]
        public void StartShowsTheExplorerComposeAndReadRibbons()
        {
            Assert.Equal(new[] { "SaveAllAttachmentsButton", "visible", "Save attachments to the cloud" }, Control("SaveAllAttachmentsButton"));
            host.NewMail();
            Assert.Equal(new[] { "AddFromBoxButton", "visible", "Attach from the cloud" }, Control("AddFromBoxButton"));
            Assert.Equal(new[] { "UploadAndAttachButton", "visible", "Upload and attach" }, Control("UploadAndAttachButton"));
            Assert.True(host.CloseMail());
            // Receiving a mail with a temp file attached opens it in a read window, where the
            // save-attachments button must show.
            var file = Path.GetTempFileName();
            host.Receive(file);
            Assert.Equal("visible", Control("SaveAttachmentsButton")[1]);
            Assert.True(host.CloseMail());
            Assert.Equal("visible", Control("SaveAllAttachmentsButton")[1]);
        }

        [Fact]
        public void SignInThenSignOutFromTheSettings()
        {
            SignIn();
            Assert.Equal("visible", Control("SettingsButton")[1]);
            PressWithDialog("SettingsButton", "OutlookSettingsForm", form =>
            {
                // Signing out from the dialog should bring back the sign-in button and hide
                // settings.
                Find<Button>(form, "signOut_button").PerformClick();
                return true;
            });
            Assert.Equal("visible", Control("SignInButton")[1]);
            Assert.Equal("hidden", Control("SettingsButton")[1]);
        }

        [Fact]
        public void SettingsShowTheAccountAndKeepTheAttachingChoice()
        {
            SignIn();
            string login = null;
            PressWithDialog("SettingsButton", "OutlookSettingsForm", form =>
            {
                login = Find<Label>(form, "loginLabel").Text;
                // The login label fills in once the account has loaded; returning false makes
                // PressWithDialog try again until it holds an address.
                if (!login.Contains("@"))
                {
                    return false;
                }
                // The name label must no longer show its loading placeholder.
                Assert.NotEqual("Updating...", Find<Label>(form, "nameLabel").Text);
                Assert.Equal("Browse help", Find<LinkLabel>(form, "browseHelpLink").Text);
                Assert.Equal("Contact support", Find<LinkLabel>(form, "contactSupportLink").Text);
                // Choosing Always and saving; the second opening checks it was kept and switches
                // to Never, and the third confirms Never and cancels without changes.
                Find<RadioButton>(form, "radioUseBoxWhenAttaching_Always").Checked = true;
                Find<Button>(form, "saveButton").PerformClick();
                return true;
            });
            PressWithDialog("SettingsButton", "OutlookSettingsForm", form =>
            {
                Assert.Equal(login, Find<Label>(form, "loginLabel").Text);
                Assert.True(Find<RadioButton>(form, "radioUseBoxWhenAttaching_Always").Checked);
                Find<RadioButton>(form, "radioUseBoxWhenAttaching_Never").Checked = true;
                Find<Button>(form, "saveButton").PerformClick();
                return true;
            });
            PressWithDialog("SettingsButton", "OutlookSettingsForm", form =>
            {
                Assert.True(Find<RadioButton>(form, "radioUseBoxWhenAttaching_Never").Checked);
                Find<Button>(form, "cancelButton").PerformClick();
                return true;
            });
        }
    }
}
