/*
 * Drives the add-in host through scripted commands against a test server, checking the document
 * jobs end to end. Each test seeds its own uniquely named folder through the server's admin
 * endpoints with `Seed`. It then passes `Start` a script of host commands, plus inline actions
 * that change server state mid-run. Finally it checks the printed output with `Rows` and
 * `Control`, and the server state with `Find`. `SignedIn` opens almost every script, because the
 * cloud jobs need a session before any dialog can reach the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PowerPoint.Tests
{
    /// <summary>
    /// The document jobs, signed in, against a folder of presentations seeded for each test; the
    /// dialogs are driven through their own controls by the host's dialog commands.
    /// </summary>
    public partial class AddInJobs
    {
        /// <summary>
        /// One client is shared by every test and helper, so admin, find and metrics calls reuse
        /// connections instead of opening a socket each.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Each command is a separate line in the script; the second waits until the login control
        /// shows the account before later commands run.
        /// </summary>
        private const string SignedIn = "press SignIn\nwait UserLogin user@example.com";

        private static JObject Admin(string query, string body = "")
        {
            // `.Result` blocks until the server answers, so admin changes are complete before the
            // script moves on; `EnsureSuccessStatusCode` throws on any non-success status, which
            // fails the test.
            var response = Http.PostAsync(Server + "/admin/" + query, new StringContent(body)).Result;
            return JObject.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }

        /// <summary>The item at that path on the server, or null.</summary>
        private static JObject Find(string path)
        {
            var response = Http.GetAsync(Server + "/admin/find?path=" + Uri.EscapeDataString(path)).Result;
            // Only 404 maps to null; any other status, errors included, has its body parsed as
            // JSON, so callers can tell absent items from present ones by a null check alone.
            return response.StatusCode == HttpStatusCode.NotFound ? null : JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A new folder at the root holding these files (name=content), seeded as the other user; returns its name.</summary>
        private string Seed(params string[] files)
        {
            // The name is "pp" plus the first 10 hex digits of a fresh GUID, so tests sharing one
            // server never see each other's folders.
            var name = "pp" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var seed = Path.Combine(home, "seed");
            Directory.CreateDirectory(Path.Combine(seed, name, "Sub"));
            foreach (var file in files)
            {
                // Each argument is split at '=' into file name and content, so "Deck.pptx=v1"
                // writes "v1" to Deck.pptx; only the text up to a second '=' is written.
                File.WriteAllText(Path.Combine(seed, name, file.Split('=')[0]), file.Split('=')[1]);
            }
            // The server imports the whole seed directory, so the "Sub" folder is created beside
            // the files in every seeded folder and shows up in picker listings.
            Admin("seed?path=" + Uri.EscapeDataString(seed));
            // Once the server has imported the files, the local copy is removed, so the next
            // `Seed` starts from an empty seed directory.
            Directory.Delete(seed, true);
            return name;
        }

        /// <summary>The commands that open folder/file through the open picker (which starts at the root, or in the folder last viewed) and wait until the ribbon shows it as a cloud file.</summary>
        private static string OpenFromCloud(string folder, string file, bool again = false) =>
            "press OpenFromBox\n" + (again ? "" : $"wait ItemListView {folder}\npick ItemListView {folder}\ninvoke ItemListView OnItemActivate\n")
            + $"wait ItemListView {file}\npick ItemListView {file}\nclick ButtonOpen\nwait ViewOnBox visible\nsettle";

        /// <summary>The first column of the rows an `items` command printed after `echo marker`.</summary>
        private static string[] Rows(string output, string marker) =>
            output.Split('\n').SkipWhile(l => l != marker).Skip(2).TakeWhile(l => l != "ok").Select(l => l.Split('\t')[0]).ToArray();

        [Fact]
        public void OpenFromTheCloudBrowsesSearchesAndOpensAPresentation()
        {
            // Sub, Deck.pptx and Other.pptx are listed inside the folder; the search for "Deck"
            // must find Deck.pptx.
            var folder = Seed("Deck.pptx=deck content", "Other.pptx=x");
            var output = Start(SignedIn, "press OpenFromBox", $"wait ItemListView {folder}", $"pick ItemListView {folder}", "invoke ItemListView OnItemActivate",
                "wait ItemListView Deck.pptx", "echo in folder", "items ItemListView", "click ButtonBack", $"wait ItemListView {folder}",
                "type SearchTextBox Deck", "wait pathComboBox Search results", "echo searched", "items ItemListView",
                "pick ItemListView Deck.pptx", "click ButtonOpen", "wait ViewOnBox visible", "controls");
            // `Rows` skips the marker line and the line after it, then takes first columns until
            // "ok"; for output "in folder", a header line, "Sub\t…", "Deck.pptx\t…",
            // "Other.pptx\t…", "ok", it yields Sub, Deck.pptx, Other.pptx.
            Assert.Equal(new[] { "Sub", "Deck.pptx", "Other.pptx" }, Rows(output, "in folder"));
            Assert.Contains("Deck.pptx", Rows(output, "searched"));
            Assert.Equal("hidden", Control(output, "SaveToBox")[1]);
            Assert.DoesNotContain("error:", output);
            // `Single` requires exactly one downloaded Deck.pptx anywhere under the cache, and its
            // bytes must match the seeded content.
            var cached = Directory.GetFiles(Path.Combine(home, ".local/share/Box/Box for Office"), "Deck.pptx", SearchOption.AllDirectories).Single();
            Assert.Equal("deck content", File.ReadAllText(cached));
        }

        [Fact]
        public void SaveToTheCloudUploadsIntoTheChosenFolderAndAsksBeforeOverwriting()
        {
            var folder = Seed("Deck.pptx=old");
            var local = Path.Combine(home, "Local.pptx");
            Directory.CreateDirectory(home);
            File.WriteAllText(local, "local deck");
            // One run makes three saves. Quarterly.pptx is new. Deck.pptx is refused once with
            // buttonLeft, then overwritten with buttonRight. Legacy uses the 97-2003 format after
            // the dialog is widened.
            var output = Start(SignedIn, "open " + local, "press SaveToBox", $"wait ItemListView {folder}", $"pick ItemListView {folder}", "click saveButton",
                "wait ItemListView Deck.pptx", "type fileNameTextBox Quarterly", "pick extensionCombo PowerPoint Presentation", "click saveButton", "wait ViewOnBox visible",
                "open " + local, "press SaveToBox", "wait ItemListView Quarterly.pptx", "type fileNameTextBox Deck", "click saveButton", "wait BoxMessageBox", "items label1",
                "click buttonLeft", "wait ItemListView Deck.pptx", "click saveButton", "wait BoxMessageBox", "click buttonRight", "wait ViewOnBox visible",
                "open " + local, "press SaveToBox", "wait ItemListView Deck.pptx", "type fileNameTextBox Legacy", "pick extensionCombo PowerPoint 97-2003 Presentation",
                "invoke FilePickerSaveForm set_Width 900", "click saveButton", "wait ViewOnBox visible");
            // "local deck" is 10 characters, so a size of 10 shows the local file's bytes were
            // uploaded.
            Assert.Equal(10, (int)Find($"/{folder}/Quarterly.pptx")["size"]);
            // The chosen format outlasts a resize of the dialog.
            Assert.NotNull(Find($"/{folder}/Legacy.ppt"));
            Assert.Contains("Deck.pptx already exists. Overwrite it?", output);
            var deck = Find($"/{folder}/Deck.pptx");
            // Deck.pptx started as "old" (3 bytes); 10 bytes and the signed-in user as modifier
            // show the second overwrite attempt went through.
            Assert.Equal(10, (int)deck["size"]);
            Assert.Equal("user@example.com", (string)deck["modified_by"]["login"]);
        }

        [Fact]
        public void HostSaveUploadsANewVersionAndReportsAFailure()
        {
            var folder = Seed("Deck.pptx=v1");
            var id = (string)Find($"/{folder}/Deck.pptx")["id"];
            // The first save uploads "v1slide two\n". The inline action then relocks the file for
            // another account, so the second save must raise a message box instead of uploading.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "edit slide two", "save", "settle",
                "edit slide three", (Action)(() => { Admin("unlock?file=" + id + "&user=20001"); Admin("lock?file=" + id); }), "wait LockUnlock Other User", "save", "wait BoxMessageBox", "items label1", "click buttonLeft");
            // "v1slide two\n" is 12 characters: the first edit was uploaded and the second,
            // blocked by the lock, never was.
            Assert.Equal("v1slide two\n".Length, (int)Find($"/{folder}/Deck.pptx")["size"]);
            Assert.Contains("This file is locked by Other User (other@example.com).", output);
        }

        [Fact]
        public void ClosingAChangedPresentationAsksAndUploadsOrStaysOpen()
        {
            var folder = Seed("Deck.pptx=v1", "Kept.pptx=k1");
            // Deck is closed with buttonOne after an edit and is uploaded. Kept is reopened
            // through the picker's remembered folder, its tokens are expired before closing, and
            // the upload fails into a sign-in prompt.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "edit more", "close", "wait BoxMessageBox", "items label1", "click buttonOne", "wait ViewOnBox hidden",
                OpenFromCloud(folder, "Kept.pptx", true), "edit more", (Action)(() => Admin("expire-tokens?refresh=true")),
                "close", "wait BoxMessageBox", "click buttonOne", "wait label1 Sign in again", "click buttonLeft", "wait SignIn visible");
            Assert.Contains("Save your changes to the cloud before closing?", output);
            Assert.Equal("v1more\n".Length, (int)Find($"/{folder}/Deck.pptx")["size"]);
            // A null lock shows the upload on close also released the lock taken when the file was
            // opened.
            Assert.Equal(JTokenType.Null, Find($"/{folder}/Deck.pptx")["lock"].Type);
            // Only lines starting "done: T" or "done: F" are kept, giving the results of the two
            // closes in order.
            var done = output.Split('\n').Where(l => l.StartsWith("done: T") || l.StartsWith("done: F")).ToArray();
            Assert.Equal(new[] { "done: True", "done: False" }, done);
            // "k1" is 2 bytes, so the failed close left Kept.pptx unchanged on the server.
            Assert.Equal(2, (int)Find($"/{folder}/Kept.pptx")["size"]);
        }

        [Fact]
        public void LockAndUnlockShowOnTheRibbonAndTheServer()
        {
            var folder = Seed("Deck.pptx=v1");
            string lockedBy = null;
            // The lock owner is read mid-script, while the file is still open and locked, because
            // the later unlock clears it on the server.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "wait LockUnlock Locked by you",
                (Action)(() => lockedBy = (string)Find($"/{folder}/Deck.pptx")["lock"]["created_by"]["login"]),
                "press LockUnlock", "wait LockUnlock File is unlocked", "controls");
            Assert.Equal("user@example.com", lockedBy);
            Assert.Equal(JTokenType.Null, Find($"/{folder}/Deck.pptx")["lock"].Type);
            // `Control` returns the printed fields of one control; here the name, visibility,
            // label and tooltip text are checked.
            Assert.Equal(new[] { "LockUnlock", "visible", "File is unlocked", "Unlocked. Click to lock." }, Control(output, "LockUnlock"));
        }

        [Fact]
        public void ShareCreatesChangesAndRemovesTheLink()
        {
            var folder = Seed("Deck.pptx=v1");
            // Each call reads the link afresh from the server, so the captures below record its
            // state at that point in the script.
            Func<JToken> link = () => Find($"/{folder}/Deck.pptx")["shared_link"];
            JToken created = null, changed = null, today = null, later = null, removed = null;
            // The script moves through the link's states and captures each one. It is created
            // open, changed to a company link without download, and given an expiry of today, then
            // one 30 days later. The expiry is removed, the link is deleted through the
            // confirmation box, and a new link is finally made from the share form.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "press CreateSharedLink", "wait SharedLinkUrl visible", (Action)(() => created = link()),
                "press ShowAdvancedFeatures", "press ShareAccess x 1", "press CanDownload false", "wait CanDownload Allow download", (Action)(() => changed = link()),
                "press SetExpiry", "invoke datePicker set_MinDate 2000-01-01", "type datePicker " + DateTime.Today.ToString("yyyy-MM-dd"), "click okButton", "settle", (Action)(() => today = link()),
                "press SetExpiry", "type datePicker " + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), "click okButton", "wait LinkExpires visible", (Action)(() => later = link()),
                "press RemoveExpiry", "wait SetExpiry visible", "press CopyLink", "controls", "press ShareAccess x 3", "wait BoxMessageBox", "click buttonRight", "wait CreateSharedLink visible",
                (Action)(() => removed = link()), "press ShareFromBox", "wait ShareForm", "click EnableSharingLink", "wait LinkUrl /s/", "echo form", "items LinkUrl", "click CloseButton");
            Assert.Equal("open", (string)created["access"]);
            Assert.Equal(new[] { "company", "False" }, new[] { (string)changed["access"], (string)changed["permissions"]["can_download"] });
            // An expiry of today leaves `unshared_at` null; the date picker's minimum date is
            // lowered first so today can be typed.
            Assert.Equal(JTokenType.Null, today["unshared_at"].Type);
            Assert.Equal(DateTime.Today.AddDays(30), ((DateTime)later["unshared_at"]).Date);
            Assert.Equal(JTokenType.Null, removed.Type);
            Assert.Equal("visible", Control(output, "CopiedToClipboard")[1]);
            // The link shown in the share form must be the one the server now holds.
            Assert.Equal((string)Find($"/{folder}/Deck.pptx")["shared_link"]["url"], Rows(output, "form").Single());
        }

        [Fact]
        public void AClosedShareDialogLeavesTheHostRunningWhenTheLinkIsFetchedAgain()
        {
            var folder = Seed("Deck.pptx=v1");
            // After the share form is closed, "show" fetches the link again; "still running" is
            // echoed only if the host survived that fetch.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "press ShareFromBox", "wait ShareForm", "click EnableSharingLink", "wait LinkUrl /s/", "click CloseButton", "settle",
                "show", "wait SharedLinkUrl visible", "settle", "controls", "echo still running");
            Assert.Equal("visible", Control(output, "SharedLinkUrl")[1]);
            Assert.Contains("still running", output);
        }

        [Fact]
        public void RecentsListTheOpenedFileAndItsFolderAndReopenThem()
        {
            var folder = Seed("Deck.pptx=v1");
            // Closing records the file and its folder in the recents; pressing each entry reopens
            // the file, then opens the picker inside the folder.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), "close", "settle", "show", "wait RecentFile_0 Deck.pptx", "controls", "press RecentFile_0", "wait ViewOnBox visible", "settle",
                "press RecentFolder_0", "wait ItemListView Deck.pptx", "echo picker", "items ItemListView", "click ButtonCancel");
            Assert.Equal(folder, Control(output, "RecentFolder_0")[2]);
            Assert.Equal(new[] { "Sub", "Deck.pptx" }, Rows(output, "picker"));
            Assert.DoesNotContain("error:", output);
        }

        [Fact]
        public void LiveEventsShowALockElsewhereAndANewerVersionLeadsToTheMismatchFlow()
        {
            var folder = Seed("Deck.pptx=v1");
            // The server id is needed because the admin lock and unlock calls address the file by
            // id, not by path.
            var id = (string)Find($"/{folder}/Deck.pptx")["id"];
            // The server first locks the file for another user and the ribbon must show it. The
            // lock is then released and "elsewhere" uploaded as a newer version. The local save
            // then hits the mismatch prompt, and buttonRight keeps the local copy.
            var output = Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), (Action)(() => { Admin("unlock?file=" + id + "&user=20001"); Admin("lock?file=" + id); }),
                "wait LockUnlock Locked by Other User (other@example.com)", (Action)(() => { Admin("unlock?file=" + id); Admin("upload?parent=" + (string)Find("/" + folder)["id"] + "&name=Deck.pptx", "elsewhere"); }),
                "wait LockUnlock File is unlocked", "edit mine", "save", "wait BoxMessageBox", "items label1", "click buttonRight", "settle");
            Assert.Contains("A newer version of Deck.pptx exists.", output);
            var deck = Find($"/{folder}/Deck.pptx");
            Assert.Equal("user@example.com", (string)deck["modified_by"]["login"]);
            // "v1mine\n" is 7 bytes, so the upload came from the local edit, not from the 9-byte
            // "elsewhere".
            Assert.Equal("v1mine\n".Length, (int)deck["size"]);
        }

        [Fact]
        public void MetricsOfTheJobsReachTheIntake()
        {
            var folder = Seed("Deck.pptx=v1");
            var names = new[] { "FilePickerOpenButtonClicked", "CloudDownloadErrorPerformanceMetric", "LoginFlow" };
            Func<int[]> counts = () =>
            {
                // Every received request body is parsed and its "records" array collected; bodies
                // without one add nothing.
                var records = JArray.Parse(Http.GetStringAsync(Server + "/metrics/received").Result)
                    .SelectMany(r => (JToken.Parse((string)r["body"]) as JObject)?["records"] ?? new JArray()).ToList();
                return names.Select(name => records.Count(r => (string)r["name"] == name)).ToArray();
            };
            var before = counts();
            // The collector keeps the records (written in the background); a flush 5 s after a start sends them, in this start or the next,
            // so the next start waits until every one has arrived.
            Start(SignedIn, OpenFromCloud(folder, "Deck.pptx"), (Action)(() => System.Threading.Thread.Sleep(3000)));
            Start((Action)(() =>
            {
                // Polls up to 100 times at 200 ms, about 20 s, while any watched name still has
                // its starting count.
                for (var i = 0; i < 100 && counts().Where((count, k) => count == before[k]).Any(); i++) System.Threading.Thread.Sleep(200);
            }));
            // Each watched name must have gained at least one record; counts are compared with
            // `before`, so records from earlier tests do not count.
            Assert.All(counts().Select((count, i) => count - before[i]), added => Assert.True(added > 0));
        }

        [Fact]
        public void CacheCleanupDeletesDownloadsOlderThanTheConfiguredSevenDays()
        {
            // A start with no session clears every cached file (as at sign-out), so the user signs in first.
            Start(SignedIn);
            // The downloads sit under this account folder in the host's local data directory, one
            // subfolder per download.
            var files = Path.Combine(home, ".local/share/Box/Box for Office/20001/FilesFolder");
            foreach (var (name, age) in new[] { ("old", 8), ("new", 6) })
            {
                Directory.CreateDirectory(Path.Combine(files, name));
                File.WriteAllText(Path.Combine(files, name, "Deck.pptx"), name);
                // The ages of 8 and 6 days fall on either side of the seven-day limit, so only
                // "old" qualifies for deletion.
                File.SetLastWriteTime(Path.Combine(files, name, "Deck.pptx"), DateTime.Now.AddDays(-age));
            }
            Start((Action)(() =>
            {
                // The host cleans up in the background, so this action polls up to 100 times at
                // 100 ms for "old" to disappear.
                for (var i = 0; i < 100 && Directory.Exists(Path.Combine(files, "old")); i++) System.Threading.Thread.Sleep(100);
            }));
            Assert.False(Directory.Exists(Path.Combine(files, "old")));
            Assert.True(File.Exists(Path.Combine(files, "new", "Deck.pptx")));
        }

        [Fact]
        public void PickerSortsByEachColumnAndMakesRenamesAndDeletesFolders()
        {
            var folder = Seed("A.pptx=xxxxx", "B.pptx=x", "C.pptx=xxx");
            // D.pptx is uploaded under a different account than the seeded files, giving the owner
            // column a distinct value to sort on.
            Admin("upload?parent=" + (string)Find("/" + folder)["id"] + "&name=D.pptx&user=20001", "xx");
            var output = Start(SignedIn, "press OpenFromBox", $"wait ItemListView {folder}", $"pick ItemListView {folder}", "invoke ItemListView OnItemActivate", "wait ItemListView D.pptx",
                "invoke ItemListView OnColumnClick 2", "echo size", "items ItemListView", "invoke ItemListView OnColumnClick 3", "echo owner", "items ItemListView",
                "invoke ItemListView OnColumnClick 0", "invoke ItemListView OnColumnClick 0", "echo name", "items ItemListView",
                "click NewFolderButton", "invoke ItemListView OnAfterLabelEdit 5 Reports", "wait ItemListView Reports", (Action)(() => Assert.NotNull(Find($"/{folder}/Reports"))),
                "pick ItemListView Reports", "invoke ItemListView OnAfterLabelEdit 0 Renamed", "wait ItemListView Renamed", (Action)(() => Assert.NotNull(Find($"/{folder}/Renamed"))),
                "pick ItemListView Renamed", "invoke filePicker contextMenuStrip_DeleteClicked", "wait BoxMessageBox", "click buttonRight",
                // The delete runs once the confirmation has closed: the test waits for the server's answer before the picker closes and the host quits.
                (Action)(() => { for (var i = 0; i < 100 && Find($"/{folder}/Renamed") != null; i++) System.Threading.Thread.Sleep(100); }), "click ButtonCancel");
            // The sizes are A 5, B 1, C 3 and D 2 bytes, so ascending order is B, D, C, A, with
            // the folder Sub ahead of the files.
            Assert.Equal(new[] { "Sub", "B.pptx", "D.pptx", "C.pptx", "A.pptx" }, Rows(output, "size"));
            // D.pptx, with its different owner, sorts after the three files seeded together, which
            // keep their size order.
            Assert.Equal(new[] { "Sub", "B.pptx", "C.pptx", "A.pptx", "D.pptx" }, Rows(output, "owner"));
            // Two clicks on the name column reverse the order, and Sub moves from first to last.
            Assert.Equal(new[] { "D.pptx", "C.pptx", "B.pptx", "A.pptx", "Sub" }, Rows(output, "name"));
            Assert.Null(Find($"/{folder}/Renamed"));
            Assert.DoesNotContain("error:", output);
        }
    }
}
