/*
 * Drives the add-in's mail features end to end: inserting cloud links, uploading and attaching
 * local files, the prompt shown when a file is attached, sending while an upload is still running,
 * and saving received attachments to a folder. Each test signs in, seeds a fresh folder on the
 * stub server through its admin endpoint, and checks results through the mail's HTML body, the
 * texts in the add-in's dialogs and the SHA1 the server reports for a path. Ribbon presses run on
 * worker tasks because they open modal dialogs. All access to forms and Outlook objects goes
 * through host.Ui, and every wait goes through WaitUntil's 30-second limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Mail = Microsoft.Office.Interop.Outlook.MailItem;

namespace Outlook.Tests
{
    /// <summary>The mail jobs (attach from the cloud, upload and attach, the attachment prompt, send, save attachments) and their rules, through the add-in's own dialogs.</summary>
    public partial class AddInJobs
    {
        /// <summary>
        /// One client shared by all admin calls; the helpers block on .Result, so a call finishes
        /// before the test goes on.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>A new folder of the signed-in user on the server, with a subfolder Sub and the files named (content: the name).</summary>
        private static string Seed(params string[] files)
        {
            // Eight characters of a GUID make the folder name unique per call, so tests never see
            // each other's files.
            var name = "mail-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The tree is built locally and the server is then told its path; Sub is always
            // created because Browse uses it to tell that the folder has loaded.
            Directory.CreateDirectory(Path.Combine(local, name, "Sub"));
            files.ToList().ForEach(f => File.WriteAllText(Path.Combine(local, name, f), f));
            // The POST has an empty body, and EnsureSuccessStatusCode throws on an error status,
            // so a failed seed stops the test at once.
            Http.PostAsync(Outlook.Server + "/admin/seed?user=user@example.com&path=" + Uri.EscapeDataString(local), new ByteArrayContent(new byte[0])).Result.EnsureSuccessStatusCode();
            return name;
        }

        /// <summary>The sha1 of the server's file at that path, or null when there is none.</summary>
        private static string ServerSha1(string path)
        {
            var response = Http.GetAsync(Outlook.Server + "/admin/find?path=" + Uri.EscapeDataString(path)).Result;
            // Any error status, such as a missing path, gives null; on success the regex takes the
            // first "sha1" value from the JSON text, and a reply without one gives an empty string
            // rather than null.
            return response.IsSuccessStatusCode ? Regex.Match(response.Content.ReadAsStringAsync().Result, "\"sha1\":\"(\\w+)\"").Groups[1].Value : null;
        }

        /// <summary>
        /// BitConverter's dash-separated uppercase pairs become one lowercase hex run, which is the
        /// form compared with the server's value.
        /// </summary>
        private static string Sha1(string text) => BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();

        private static string LocalFile(string name, string content = null)
        {
            // Each call gets its own folder, so the same name can be made repeatedly; content
            // defaults to the name, so Sha1(name) is the expected server hash.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content ?? name);
            return path;
        }

        private string Body() => host.Ui(() => host.Mail.HTMLBody);

        /// <summary>Closes the mail windows shown one after another, back to the main window.</summary>
        private void CloseMails()
        {
            // Closing one mail window reveals the one opened before it; host.Mail is null once
            // only the main window is left.
            while (host.Mail != null)
            {
                Assert.True(host.CloseMail());
            }
        }

        /// <summary>The open dialog of that type (or title), once it shows.</summary>
        private Form Dialog(string name)
        {
            Form form = null;
            // LastOrDefault takes the most recently opened match, and matching on Text as well
            // lets the system "Open" dialog be found by its title.
            WaitUntil(() => (form = host.Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => (f.GetType().Name == name || f.Text == name) && f.Visible))) != null);
            return form;
        }

        /// <summary>
        /// host.Ui takes a function with a result, so these UI actions return a dummy 0.
        /// </summary>
        private void Click(Form form, string button) => host.Ui(() => { Find<Button>(form, button).PerformClick(); return 0; });

        private void Choose(Form form, string combo, string text) => host.Ui(() =>
        {
            var box = Find<ComboBox>(form, combo);
            // First throws if no item has that text, which fails the test at once.
            return box.SelectedItem = box.Items.Cast<object>().First(i => i.ToString() == text);
        });

        /// <summary>Every label and link text of the dialog (the upload progress rows).</summary>
        private string[] Texts(Form form) => host.Ui(() =>
        {
            // The lambda is declared as null first so it can call itself; because LinkLabel
            // derives from Label, link texts are collected too.
            Func<Control, Control[]> all = null;
            all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all)).ToArray();
            return all(form).OfType<Label>().Select(l => l.Text).ToArray();
        });

        private void ClickLink(Form form, string text) => host.Ui(() =>
        {
            Func<Control, Control[]> all = null;
            all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all)).ToArray();
            var link = all(form).OfType<LinkLabel>().First(l => l.Text == text);
            // Calls the protected OnLinkClicked directly with empty link arguments, which raises
            // LinkClicked as a real click would.
            return typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(null) });
        });

        /// <summary>Selects exactly the rows of those names in a picker's list; false while one is missing.</summary>
        private static bool Pick(Form form, params string[] names)
        {
            var rows = Find<ListView>(form, "ItemListView").Items.Cast<ListViewItem>().ToList();
            // Returns false until every named row has loaded, so WaitUntil keeps trying.
            if (!names.All(n => rows.Any(r => r.Text == n)))
            {
                return false;
            }
            // Rows not named are deselected, so the selection is exactly the names given.
            rows.ForEach(r => r.Selected = names.Contains(r.Text));
            return true;
        }

        /// <summary>In a picker: home, then into the folder, then the rows named are selected.</summary>
        private void Browse(Form form, string folder, params string[] rows)
        {
            // The picker shows loadingImage while it fetches, and rows are only read once it is
            // hidden.
            Func<bool> loaded = () => host.Ui(() => !Find<Control>(form, "loadingImage").Visible);
            WaitUntil(loaded);
            // Going home first gives a known starting point whatever folder the picker last
            // showed.
            Click(form, "HomeButton");
            WaitUntil(() => loaded() && host.Ui(() => Pick(form, folder)));
            // Raising the protected OnItemActivate on the list with the folder row selected opens
            // that folder, as a double-click would.
            host.Ui(() => typeof(ListView).GetMethod("OnItemActivate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Find<ListView>(form, "ItemListView"), new object[] { EventArgs.Empty }));
            // Sub exists in every seeded folder, so its row shows that the folder's contents have
            // loaded before rows are picked.
            WaitUntil(() => loaded() && host.Ui(() => Pick(form, "Sub")));
            host.Ui(() => Pick(form, rows));
        }

        /// <summary>Upload and attach: the local file is chosen in the open dialog.</summary>
        private void UploadAndAttach(string path)
        {
            // The press is not awaited, because the system Open dialog keeps it blocked until a
            // file is chosen.
            Task.Run(() => host.Press("UploadAndAttachButton"));
            var open = Dialog("Open");
            host.Ui(() =>
            {
                Func<Control, Control[]> all = null;
                all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all)).ToArray();
                // The file-name box is the editable plain ComboBox; the exact type check excludes
                // controls derived from ComboBox.
                all(open).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all(open).OfType<Button>().First(b => b.Text.Contains("Open")).PerformClick();
                return 0;
            });
        }

        /// <summary>The folder picker with access of a new mail: into the folder, with that access.</summary>
        private void PickFolderWithAccess(string folder, string access = null)
        {
            var picker = Dialog("FolderPickerWithAccessForm");
            Browse(picker, folder);
            if (access != null)
            {
                // Without an access value the picker's default access is left as is.
                Choose(picker, "comboBox1", access);
            }
            Click(picker, "selectFolderButton");
        }

        /// <summary>A save-attachments button: the folder picker, then the upload dialog, which is returned.</summary>
        private Form SaveAttachments(string button, string folder)
        {
            Task.Run(() => host.Press(button));
            var picker = Dialog("FolderPickerForm");
            Browse(picker, folder);
            Click(picker, "saveButton");
            // The upload dialog holds one progress row per file and is returned so the caller can
            // wait on its texts.
            return Dialog("ReadUploadDialog");
        }

        [Fact]
        public void AttachFromTheCloudInsertsTheLinksWithTheChosenAccess()
        {
            SignIn();
            var folder = Seed("a.txt", "b.txt");
            host.NewMail();
            Task.Run(() => host.Press("AddFromBoxButton"));
            var picker = Dialog("AttachFromBoxFilePickerForm");
            // Two files and the subfolder are selected, so three links are expected, each with the
            // chosen access.
            Browse(picker, folder, "a.txt", "b.txt", "Sub");
            Choose(picker, "comboBox1", "Anyone with the link");
            Click(picker, "selectFolderButton");
            // Links are inserted asynchronously, so the test waits until all three carry the
            // access suffix.
            WaitUntil(() => Regex.Matches(Body(), "</a> \\(Anyone with the link\\)").Count == 3);
            Assert.Contains(">a.txt</a>", Body());
            Assert.Contains(">b.txt</a>", Body());
            Assert.Contains(">Sub</a>", Body());
            Assert.True(host.CloseMail());
        }

        [Fact]
        public void UploadAndAttachLinksTheFileAndTheSameNameBecomesANewVersion()
        {
            SignIn();
            var folder = Seed();
            var path = LocalFile("report.txt", "first");
            host.NewMail();
            UploadAndAttach(path);
            PickFolderWithAccess(folder, "People in your company");
            WaitUntil(() => Body().Contains(">report.txt</a> (People in your company)"));
            // The server's hash must match the local content, which shows the upload itself
            // succeeded, not just the link.
            Assert.Equal(Sha1("first"), ServerSha1(folder + "/report.txt"));

            // The same name again, other content: the folder chosen for this mail is kept, the conflict offers a new version.
            File.WriteAllText(path, "second");
            UploadAndAttach(path);
            // No folder picker is expected this time; the conflict appears straight away as a row
            // in the compose upload dialog.
            var uploads = Dialog("ComposeUploadDialog");
            WaitUntil(() => Texts(uploads).Contains("Upload as new version"));
            ClickLink(uploads, "Upload as new version");
            // The second upload adds another link with the same name, making two in the body.
            WaitUntil(() => Regex.Matches(Body(), ">report.txt</a>").Count == 2);
            Assert.Equal(Sha1("second"), ServerSha1(folder + "/report.txt"));
            Assert.True(host.CloseMail());
        }

        [Fact]
        public void AttachingAFileAsksToUploadItInstead()
        {
            SignIn();
            // Setting the attaching choice to Ask makes attaching a file bring up the upload
            // prompt.
            PressWithDialog("SettingsButton", "OutlookSettingsForm", form =>
            {
                Find<RadioButton>(form, "radioUseBoxWhenAttaching_Ask").Checked = true;
                Find<Button>(form, "saveButton").PerformClick();
                return true;
            });
            var folder = Seed();
            var path = LocalFile("notes.txt");

            host.NewMail();
            // Attach runs on a worker task because the prompt is modal and blocks it.
            var attaching = Task.Run(() => host.Attach(path));
            Click(Dialog("UploadAttachmentsPrompt"), "yesButton");
            PickFolderWithAccess(folder);
            // Choosing Yes is expected to make Attach return null, with a link in the body and no
            // real attachment.
            Assert.Null(attaching.Result);
            WaitUntil(() => Body().Contains(">notes.txt</a>"));
            Assert.Equal(0, host.Ui(() => host.Mail.Attachments.Count));
            Assert.True(host.CloseMail());

            host.NewMail();
            attaching = Task.Run(() => host.Attach(path));
            Click(Dialog("UploadAttachmentsPrompt"), "noButton");
            // Choosing No attaches the file normally and inserts no link.
            Assert.NotNull(attaching.Result);
            Assert.Equal(1, host.Ui(() => host.Mail.Attachments.Count));
            Assert.DoesNotContain("notes.txt", Body());
            Assert.True(host.CloseMail());
        }

        [Fact]
        public void SendingWhileAnUploadIsPendingAsks()
        {
            SignIn();
            var folder = Seed();
            var pending = LocalFile("pending.bin");
            host.NewMail();
            UploadAndAttach(pending);
            // Once chosen, the file becomes a named pipe: its upload waits for a writer, so it stays pending.
            Dialog("FolderPickerWithAccessForm");
            // The file is swapped for a FIFO after it is chosen in the Open dialog but before the
            // folder is picked, so the upload starts on the pipe.
            File.Delete(pending);
            Process.Start("mkfifo", pending).WaitForExit();
            PickFolderWithAccess(folder);
            Dialog("ComposeUploadDialog");

            var sending = Task.Run(() => host.Send());
            // The left button declines, so Send reports false and the mail stays open.
            Click(Dialog("BoxMessageBox"), "buttonLeft");
            Assert.False(sending.Result);
            Assert.NotNull(host.Mail);

            sending = Task.Run(() => host.Send());
            // The right button sends anyway, and the pending upload's dialog is expected to close
            // with the mail.
            Click(Dialog("BoxMessageBox"), "buttonRight");
            Assert.True(sending.Result);
            Assert.False(host.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "ComposeUploadDialog" && f.Visible)));
            // dd opens the pipe for writing with empty input and closes it, so the blocked reader
            // sees end-of-file; the wait is capped at five seconds.
            Process.Start("dd", "if=/dev/null of=" + pending).WaitForExit(5000);
        }

        [Fact]
        public void SaveAttachmentsFromAMailFromSelectedMailsAndFromTheContextMenu()
        {
            SignIn();
            var folder = Seed();
            // One mail with two attachments: both rows must reach "Saved" before the hashes are
            // checked.
            host.Receive(LocalFile("one.txt"), LocalFile("two.txt"));
            var uploads = SaveAttachments("SaveAttachmentsButton", folder);
            WaitUntil(() => Texts(uploads).Count(t => t == "Saved") == 2);
            host.Ui(() => { uploads.Close(); return 0; });
            Assert.Equal(Sha1("one.txt"), ServerSha1(folder + "/one.txt"));
            Assert.Equal(Sha1("two.txt"), ServerSha1(folder + "/two.txt"));

            // Two mails are selected, and saving from the main ribbon is expected to save the
            // attachments of each.
            host.Select(host.Receive(LocalFile("three.txt")), host.Receive(LocalFile("four.txt")));
            uploads = SaveAttachments("SaveAllAttachmentsButton", folder);
            WaitUntil(() => Texts(uploads).Count(t => t == "Saved") == 2);
            host.Ui(() => { uploads.Close(); return 0; });
            Assert.Equal(Sha1("four.txt"), ServerSha1(folder + "/four.txt"));

            host.Receive(LocalFile("five.txt"), LocalFile("six.txt"));
            // The test expects only six.txt, the second attachment, to be saved, and five.txt to
            // stay off the server.
            host.SelectAttachments(2);
            uploads = SaveAttachments("SaveToBoxContextMenuButton", folder);
            WaitUntil(() => Texts(uploads).Contains("Saved"));
            host.Ui(() => { uploads.Close(); return 0; });
            Assert.Equal(Sha1("six.txt"), ServerSha1(folder + "/six.txt"));
            Assert.Null(ServerSha1(folder + "/five.txt"));
            // Receive leaves each mail open in its own window, so they are all closed here to
            // return to the main window.
            CloseMails();
        }

        [Fact]
        public void SavingSkipsInlineAttachmentsAndRefusesMoreThanFiftyMails()
        {
            SignIn();
            var folder = Seed();
            var mail = host.Receive(LocalFile("logo.png"), LocalFile("seven.txt"));
            // Outlook attachment indexes start at 1, so this gives logo.png a content ID, making
            // it inline, and saving should skip it.
            host.Ui(() => mail.Attachments[1].ContentId = "logo");
            var uploads = SaveAttachments("SaveAttachmentsButton", folder);
            WaitUntil(() => Texts(uploads).Contains("Saved"));
            host.Ui(() => { uploads.Close(); return 0; });
            Assert.NotNull(ServerSha1(folder + "/seven.txt"));
            Assert.Null(ServerSha1(folder + "/logo.png"));

            // Fifty-one mails is one more than the limit, so the save should be refused before any
            // folder picker opens.
            host.Select(Enumerable.Range(0, 51).Select(i => new Mail(host.OutlookApplication, true, "many" + i)).ToArray());
            Task.Run(() => host.Press("SaveAllAttachmentsButton"));
            var refusal = Dialog("BoxMessageBox");
            Assert.Equal("Select at most 50 mails.", host.Ui(() => Find<Control>(refusal, "label1").Text));
            Click(refusal, "buttonLeft");
            Assert.False(host.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "FolderPickerForm" && f.Visible)));
        }

        [Fact]
        public void SavingTheSameNameOffersANewVersionAndAFailureIsShown()
        {
            SignIn();
            // The seeded eight.txt makes the received file's name conflict, so the upload dialog
            // offers a new version.
            var folder = Seed("eight.txt");
            host.Receive(LocalFile("eight.txt", "newer"));
            var uploads = SaveAttachments("SaveAttachmentsButton", folder);
            WaitUntil(() => Texts(uploads).Contains("Upload as new version"));
            ClickLink(uploads, "Upload as new version");
            WaitUntil(() => Texts(uploads).Contains("Saved"));
            host.Ui(() => { uploads.Close(); return 0; });
            Assert.Equal(Sha1("newer"), ServerSha1(folder + "/eight.txt"));

            // A name the server refuses: the progress row shows the failure and offers a retry.
            host.Receive(LocalFile("ten.txt "));
            uploads = SaveAttachments("SaveAttachmentsButton", folder);
            WaitUntil(() => Texts(uploads).Contains("The upload failed."));
            Assert.Contains("Retry", Texts(uploads));
            host.Ui(() => { uploads.Close(); return 0; });
            CloseMails();
        }
    }
}
