using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Newtonsoft.Json;
using Xunit;

namespace Libraries.Tests
{
    /// <summary>
    /// The file service client (BoxV2) against the stand-in server (BOX_STUB_SERVER), pointed at it
    /// through the ApiBaseURL and OAuthBaseURL settings.
    /// </summary>
    public class FileSharingTests
    {
        private static readonly string Server = MetricsIntake.Server;
        /// <summary>
        /// Runs once per fact, so a failed sign-in fails that fact while the instance is being
        /// built, before its body runs.
        /// </summary>
        private readonly BoxV2 box = SignedIn();

        private static BoxV2 NewClient()
        {
            MetricsIntake.SetSetting("ApiBaseURL", Server + "/2.0");
            MetricsIntake.SetSetting("OAuthBaseURL", Server + "/oauth2");
            return new BoxV2(new V2ClientInfo("client-id", "client-secret"), new RestClientFactory(), new BoxJsonDeserializer(NullValueHandling.Ignore));
        }

        /// <summary>
        /// Opens the sign-in page and takes the code from the address it redirects to.
        /// </summary>
        private static string AuthorizationCode()
        {
            var request = (HttpWebRequest)WebRequest.Create(Server + "/api/oauth2/authorize?response_type=code&client_id=client-id&state=s1");
            // Without this, HttpWebRequest would follow the 302 and the headers read below would
            // be those of the final page, not the redirect carrying the code; a 3xx that is not
            // followed does not throw.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            {
                var location = new Uri(response.Headers["Location"]);
                Assert.Contains("state=s1", location.Query);
                // For a Location query of "?code=abc&state=s1" this gives "abc": Substring(5)
                // drops "code=". The value is not unescaped, and First throws if no code came
                // back.
                return location.Query.TrimStart('?').Split('&').First(p => p.StartsWith("code=")).Substring(5);
            }
        }

        private static BoxV2 SignedIn()
        {
            var client = NewClient();
            Assert.Equal(HttpStatusCode.OK, client.AuthorizeClient(AuthorizationCode()).StatusCode);
            return client;
        }

        private BoxFolder NewFolder()
        {
            // Id "0" is the root; the name is "t-" plus 32 hex digits, so names do not repeat.
            return box.CreateFolder(new BoxFolder { Id = "0" }, "t-" + Guid.NewGuid().ToString("N")).ResponseObject;
        }

        private static string TempFile(string content)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        private BoxFile Upload(BoxFolder folder, string name, string content)
        {
            var path = TempFile(content);
            var preflight = box.PreFlightNewFile(name, folder.Id, new FileInfo(path).Length);
            // Result blocks and wraps an upload failure in AggregateException, while a preflight
            // failure is thrown as it is.
            return box.UploadFile(path, name, folder, CancellationToken.None, null, preflight.ResponseObject).Result.ResponseObject;
        }

        [Fact]
        public void SignInByCodeRefreshAndSignOut()
        {
            Assert.Equal("user@example.com", box.GetUser().ResponseObject.Login);
            var refreshed = box.RefreshAccessToken();
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            // A refresh must give a new access token; it is assigned back so the next call uses
            // it.
            Assert.NotEqual(box.Token.AccessToken, refreshed.ResponseObject.AccessToken);
            box.Token = refreshed.ResponseObject;
            Assert.Equal("20001", box.GetUser().ResponseObject.Id);
            Assert.True(box.Logout().Success);
            // After logout the old token is refused, and the 401 comes back as a status rather
            // than as an exception.
            Assert.Equal(HttpStatusCode.Unauthorized, box.GetUser().StatusCode);
        }

        [Fact]
        public void FolderItemsArePagedToTheEnd()
        {
            var folder = NewFolder();
            var seed = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // 1001 is one more than 1000, so any page size of 1000 or less needs at least two
            // pages, and the distinct count below catches items lost or repeated across pages.
            for (var i = 0; i < 1001; i++)
            {
                Directory.CreateDirectory(Path.Combine(seed, "f" + i));
            }
            // WebClient.UploadString posts the empty body; the server reads the folder tree from
            // this local path and adds it for user 20001 under the test folder.
            new WebClient().UploadString($"{Server}/admin/seed?user=20001&parent={folder.Id}&path={Uri.EscapeDataString(seed)}", "");

            var items = box.GetFolderItems(folder.Id).ResponseObject.entries;
            Assert.Equal(1001, items.Select(x => x.Id).Distinct().Count());
            Assert.All(items, x => Assert.IsType<BoxFolder>(x));
        }

        [Fact]
        public void UploadNewVersionAndDownloadWithSha1Check()
        {
            var folder = NewFolder();
            var file = Upload(folder, "a.txt", "one");
            var path = TempFile("version two");
            var preflight = box.PreFlightNewVersion(file.Id, new FileInfo(path).Length).ResponseObject;
            var version = box.UploadNewVersion(path, "a.txt", file.Id, CancellationToken.None, null, preflight).Result.ResponseObject;
            Assert.Equal(file.Id, version.Id);
            // The hash the server reports for the new version must match the SHA-1 of the local
            // file that was sent.
            Assert.Equal(FileChecksumCalculator.ComputeSHA1(path), version.Sha1);

            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // The expected hash is passed in; a mismatch makes this task fail, as the next fact
            // shows.
            box.DownloadFile(file.Id, target, version.Sha1, CancellationToken.None, null).Wait();
            Assert.Equal("version two", File.ReadAllText(target));
        }

        [Fact]
        public void NameConflictAndSha1MismatchAreErrors()
        {
            var folder = NewFolder();
            var file = Upload(folder, "b.txt", "one");
            // "B.txt" differs from "b.txt" only in case, so the name counts as in use. The fact
            // accepts either form of the error.
            var conflict = Assert.ThrowsAny<Exception>(() => Upload(folder, "B.txt", "two"));
            // The conflict can be raised by the preflight, thrown bare, or by the upload, wrapped
            // by Result, so the BoxException is taken from either place.
            var error = conflict as BoxException ?? (BoxException)conflict.InnerException;
            Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
            Assert.Equal("item_name_in_use", error.BoxExceptionObject.Code);

            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var download = box.DownloadFile(file.Id, target, "0000000000000000000000000000000000000000", CancellationToken.None, null);
            // Wait wraps the task's failure in AggregateException, whose inner exception is the
            // BoxException.
            Assert.IsType<BoxException>(Assert.Throws<AggregateException>(() => download.Wait()).InnerException);
        }

        [Fact]
        public void CreateRenameAndDeleteFolder()
        {
            var folder = NewFolder();
            var renamed = box.RenameFolder(folder, folder.Name + "-x").ResponseObject;
            Assert.Equal(folder.Name + "-x", box.GetFolderInformation(folder.Id).ResponseObject.Name);
            Assert.Equal("0", renamed.Parent.Id);
            // A file goes in first, so the delete is checked on a folder that is not empty.
            Upload(folder, "c.txt", "one");

            Assert.True(box.Delete(renamed).Success);
            // Unlike the 401 answers elsewhere, a 404 here comes out as a thrown BoxException.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<BoxException>(() => box.GetFolderInformation(folder.Id)).StatusCode);
        }

        [Fact]
        public void SharedLinkIsCreatedChangedAndRemoved()
        {
            var file = Upload(NewFolder(), "d.txt", "one");
            var link = box.GetSharedLink(file).ResponseObject.SharedLink;
            // A new link is expected to be open but not downloadable.
            Assert.Equal(BoxSharedLinkAccessType.open, link.Access);
            Assert.False(link.Permissions.CanDownload);

            var expiry = DateTime.Now.AddDays(3);
            var request = new BoxSharedLinkRequest { Access = BoxSharedLinkAccessType.company.ToString(), UnsharedAt = expiry, Permissions = new BoxPermission { CanDownload = true, CanPreview = true } };
            var changed = box.CreateSharedLink(file.Id, request).ResponseObject.SharedLink;
            Assert.Equal(BoxSharedLinkAccessType.company, changed.EffectiveAccess);
            Assert.Equal(expiry.Date, changed.UnsharedAt.Value.Date);
            // Changing access, expiry and permissions must keep the link's URL.
            Assert.Equal(link.Url, changed.Url);

            request.Access = BoxSharedLinkAccessType.@default.ToString();
            // removeUnshareAt clears the expiry set just before.
            Assert.Null(box.CreateSharedLink(file.Id, request, removeUnshareAt: true).ResponseObject.SharedLink.UnsharedAt);
            Assert.Null(box.RemoveSharedLink(file).ResponseObject.SharedLink);
        }

        [Fact]
        public void LockAndUnlock()
        {
            var file = Upload(NewFolder(), "e.txt", "one");
            var expiry = DateTime.Now.AddHours(1);
            var locked = box.Lock(file.Id, expiry, false).ResponseObject.Lock;
            Assert.Equal("20001", locked.CreatedBy.Id);
            // The "g" format is short date plus short time, so seconds and fractions lost on the
            // round trip are not compared.
            Assert.Equal(expiry.ToString("g"), locked.ExpiresAt.Value.ToString("g"));
            Assert.NotNull(box.GetFileInformation(file.Id).ResponseObject.Lock);
            Assert.Null(box.Unlock(file.Id).ResponseObject.Lock);
        }

        [Fact]
        public void LongPollReportsANewChangeAndEventsNameIt()
        {
            var file = Upload(NewFolder(), "f.txt", "one");
            // Starting from "now" gives the current stream position, so the later event read
            // covers only what happens after it.
            var position = box.UserEvents("now").ResponseObject.NextStreamPosition;
            var realtime = new Uri(box.EventOptions().ResponseObject.Entries[0].Url);
            string message = null;
            // The subscription is started before the lock, so the lock's change is what should end
            // the poll.
            var poll = box.LongPollSubscribe(realtime, r => message = r.Message, CancellationToken.None);
            box.Lock(file.Id, null, false);

            // Wait with a timeout returns false after 20 seconds instead of throwing, which fails
            // the assertion.
            Assert.True(poll.Wait(20000));
            Assert.Equal("new_change", message);
            var events = box.UserEvents(position).ResponseObject;
            Assert.Contains(events.Entries, e => e.EventType == "LOCK_CREATE" && e.Source.File.Id == file.Id);
            Assert.NotEqual(position, events.NextStreamPosition);
        }

        [Fact]
        public void SearchFindsFilesByName()
        {
            var folder = NewFolder();
            var file = Upload(folder, "needle-" + folder.Id + ".txt", "one");
            // The folder id in the name makes it unique, so exactly one hit is expected within
            // that folder.
            var found = box.Search("needle-" + folder.Id, 10, "file", new System.Collections.Generic.List<string> { folder.Id }).ResponseObject;
            Assert.Equal(file.Id, Assert.IsType<BoxFile>(Assert.Single(found.entries)).Id);
        }

        [Fact]
        public void RecentsListTheUploadedFile()
        {
            var file = Upload(NewFolder(), "g.txt", "one");
            // Relies on the newest upload coming first among at most ten recents.
            var recent = box.GetRecents(10, null).ResponseObject.entries.First();
            Assert.Equal(file.Id, Assert.IsType<BoxFile>(recent.Item).Id);
        }

        [Fact]
        public void InvalidTokenIsRefreshedOnceElseTheResponseIsUnauthorized()
        {
            var refreshed = 0;
            box.TokenRefreshed += (s, e) => refreshed++;
            // The server refuses "expired", so the client must refresh with the real refresh token
            // and resend, raising TokenRefreshed exactly once.
            box.Token = new OAuthSession { AccessToken = "expired", RefreshToken = box.Token.RefreshToken };
            Assert.Equal(HttpStatusCode.OK, box.GetUser().StatusCode);
            Assert.Equal(1, refreshed);
            Assert.NotEqual("expired", box.Token.AccessToken);
            // A resent shared-link request carries the new token alone.
            var file = Upload(NewFolder(), "r.txt", "one");
            box.Token = new OAuthSession { AccessToken = "expired", RefreshToken = box.Token.RefreshToken };
            Assert.Equal(BoxSharedLinkAccessType.company, box.CreateSharedLink(file.Id, new BoxSharedLinkRequest { Access = "company" }).ResponseObject.SharedLink.Access);

            var failed = false;
            box.TokenRefreshFailed += (s, e) => failed = true;
            // With a refresh token the server will not take, the refresh fails, TokenRefreshFailed
            // is raised, and the 401 is returned rather than thrown. The handler from above is
            // still attached, but no refresh succeeds here.
            box.Token = new OAuthSession { AccessToken = "expired", RefreshToken = "revoked" };
            var response = box.GetFolderInformation("0");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.True(failed);
        }

        [Fact]
        public void ForbiddenAnswerKeepsItsBody()
        {
            var file = Upload(NewFolder(), "h.txt", "one");
            // Locks the file on the server behind the client's back, so a three-byte preflight for
            // a new version is refused.
            new WebClient().UploadString($"{Server}/admin/lock?file={file.Id}", "");
            var error = Assert.Throws<BoxException>(() => box.PreFlightNewVersion(file.Id, 3));
            Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
            // The error body is kept: its code shows both in the message text and in the parsed
            // error object.
            Assert.Contains("access_denied_item_locked", error.Message);
            Assert.Equal("access_denied_item_locked", error.BoxExceptionObject.Code);
        }
    }
}
