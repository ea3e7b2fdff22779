/*
 * Wraps the Box v2 REST API and its OAuth2 token endpoint for a file-sharing client. Most calls
 * build a RestSharp request inside a factory lambda and pass it to ExecuteV2 or ExecuteV2Async.
 * Those methods add a bearer header from Token and validate the status. On a 401 whose
 * WWW-Authenticate header says error=invalid_token, they refresh the token once, rebuild the
 * request and resend it. OAuth2 calls go through ExecuteOAuth2, downloads and long polls wrap
 * WebClient events in a TaskCompletionSource, and uploads write a hand-built multipart body to an
 * HttpWebRequest. Token is the shared state: AuthorizeClient, the refresh path or a caller sets
 * it, and authenticated calls read its access token, so it must be set before them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Box.GlobalLibrary;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;

namespace Box.FileSharing.Providers.V2
{
    /// <summary>
    /// One instance holds one Token, and any ExecuteV2 call can replace it through a refresh, so
    /// all calls on the instance share whichever session is current.
    /// </summary>
    public class BoxV2 : IBoxV2
    {
        // Read from HKLM\Software\Box\Box for Office (ApiBaseURL, OAuthBaseURL), defaulting to the service's addresses.
        private readonly string BOX_API_URL = RegistryUtilities.Setting("ApiBaseURL", "https://api.box.com/2.0");
        private readonly string OAUTH2_API_URL = RegistryUtilities.Setting("OAuthBaseURL", "https://api.box.com/oauth2");
        /// <summary>
        /// When false, ShouldRetryOperation never refreshes, so an invalid_token 401 comes back to
        /// the caller as an unsuccessful response instead of being retried.
        /// </summary>
        private readonly bool _tokenRefreshEnabled;
        /// <summary>
        /// Only clientInfo is null-checked, and it throws ArgumentNullException with no parameter
        /// name. The factory and deserializer are stored as given and are used by all three Execute
        /// methods.
        /// </summary>
        public BoxV2(IV2ClientInfo clientInfo, IRestClientFactory restClientFactory, IDeserializer deserializer, bool tokenRefreshEnabled = true)
        {
            if (clientInfo == null) throw new ArgumentNullException();
            ClientInfo = clientInfo;
            RestClientFactory = restClientFactory;
            Deserializer = deserializer;
            _tokenRefreshEnabled = tokenRefreshEnabled;
        }

        /// <summary>
        /// Raised by RefreshToken after Token has already been replaced, carrying the new session.
        /// </summary>
        public event EventHandler<TokenRefreshedEventArgs> TokenRefreshed;

        /// <summary>
        /// Raised with null event args when a refresh returns a non-OK status or no deserialized
        /// session.
        /// </summary>
        public event EventHandler TokenRefreshFailed;

        public IV2ClientInfo ClientInfo { get; private set; }

        /// <summary>
        /// A caller can assign a saved session here, and this must happen, or AuthorizeClient must
        /// succeed, before any method that reads AccessToken or RefreshToken.
        /// </summary>
        public IOAuthSession Token { get; set; }

        public IRestClientFactory RestClientFactory { get; private set; }

        public IDeserializer Deserializer { get; private set; }

        /// <summary>
        /// Exchanges an authorization code for a session. Token is assigned from the response
        /// whatever its status, because ExecuteOAuth2 throws only on transport errors, not on HTTP
        /// error codes.
        /// </summary>
        public IBoxResponse<IOAuthSession> AuthorizeClient(string authorizationCode)
        {
            IBoxResponse<IOAuthSession> response = ExecuteOAuth2(() =>
            {
                RestRequest request = new RestRequest("token", Method.POST);
                request.AddParameter("grant_type", "authorization_code");
                request.AddParameter("code", authorizationCode);
                // The OAuth2 code grant requires this redirect URI to match the one used when the
                // code was issued.
                request.AddParameter("redirect_uri", "https://www.box.com/");
                request.AddParameter("client_id", ClientInfo.ClientId);
                request.AddParameter("client_secret", ClientInfo.ClientSecret);
                return request;
            }, OAUTH2_API_URL);
            Token = response.ResponseObject;
            return response;
        }

        /// <summary>
        /// Sends the same refresh grant as RefreshToken but only returns the response. Token is not
        /// updated and no event is raised, so the caller has to store the new session itself.
        /// </summary>
        public IBoxResponse<IOAuthSession> RefreshAccessToken()
        {
            return ExecuteOAuth2(() =>
            {
                RestRequest request = new RestRequest("token", Method.POST);
                request.AddParameter("refresh_token", Token.RefreshToken);
                request.AddParameter("grant_type", "refresh_token");
                request.AddParameter("client_id", ClientInfo.ClientId);
                request.AddParameter("client_secret", ClientInfo.ClientSecret);
                return request;
            }, OAUTH2_API_URL);
        }

        /// <summary>
        /// Called only through ShouldRetryOperation. Success needs both status 200 and a non-null
        /// session. Token is replaced before TokenRefreshed fires, so handlers and the retried
        /// request see the new access token. The return value decides whether ExecuteV2 resends.
        /// </summary>
        private bool RefreshToken()
        {
            Logging.LogInfo("RefreshToken");
            IBoxResponse<IOAuthSession> response = ExecuteOAuth2(() =>
            {
                RestRequest request = new RestRequest("token", Method.POST);
                request.AddParameter("refresh_token", Token.RefreshToken);
                request.AddParameter("grant_type", "refresh_token");
                request.AddParameter("client_id", ClientInfo.ClientId);
                request.AddParameter("client_secret", ClientInfo.ClientSecret);
                return request;
            }, OAUTH2_API_URL);
            if (response.StatusCode == HttpStatusCode.OK && response.ResponseObject != null)
            {
                Logging.LogInfo("Refresh token succedded.");
                Token = response.ResponseObject;
                TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(Token));
                return true;
            }
            else
            {
                Logging.LogError("Refresh token failed. Status code[{0}],", response.StatusCode);
                TokenRefreshFailed?.Invoke(this, null);
                return false;
            }
        }

        /// <summary>
        /// Revokes the refresh token at the revoke endpoint. Token itself is left as it was, and
        /// Success is true only for status 200.
        /// </summary>
        public IBoxResponse<bool> Logout()
        {
            IBoxResponse<IOAuthSession> response = ExecuteOAuth2(() =>
            {
                RestRequest request = new RestRequest("revoke", Method.POST);
                request.AddParameter("token", Token.RefreshToken);
                request.AddParameter("client_id", ClientInfo.ClientId);
                request.AddParameter("client_secret", ClientInfo.ClientSecret);
                return request;
            }, OAUTH2_API_URL);
            return new BoxResponse<bool> { StatusCode = response.StatusCode, Success = response.StatusCode == HttpStatusCode.OK };
        }

        public IBoxResponse<BoxFolder> CreateFolder(BoxFolder parent, string name)
        {
            // parent must be non-null; only its Id is sent.
            return ExecuteV2<BoxFolder>(() => RequestBuilder.BuildCreateFolder(name, parent.Id));
        }

        /// <summary>
        /// The access token string is passed in when the client is created, so a later refresh of
        /// Token does not reach an upload client that already exists.
        /// </summary>
        public UploadClient CreateUploadClient()
        {
            return new BoxV2UploadClient(Token.AccessToken)
            {
                Proxy = ClientInfo.Proxy,
                UserAgent = ClientInfo.UserAgent
            };
        }

        /// <summary>
        /// Files and folders use different delete builders, chosen by resource.Type. Any other type
        /// throws NotImplementedException before a request is sent. Both Success and ResponseObject
        /// mean status 204 No Content here, so a 200 would be reported as false.
        /// </summary>
        public IBoxResponse<bool> Delete(BoxResource resource)
        {
            Func<string, IRestRequest> request;
            if (resource.Type == ResourceType.File)
            {
                request = RequestBuilder.BuildDeleteFile;
            }
            else if (resource.Type == ResourceType.Folder)
            {
                request = RequestBuilder.BuildDeleteFolder;
            }
            else
            {
                throw new NotImplementedException();
            }

            // BoxFile is only the type argument ExecuteV2 needs; the body of a delete response is
            // not read.
            IBoxResponse<BoxFile> response = ExecuteV2<BoxFile>(() => request.Invoke(resource.Id));
            return new BoxResponse<bool>
            {
                ResponseObject = response.StatusCode == HttpStatusCode.NoContent,
                Success = response.StatusCode == HttpStatusCode.NoContent,
                StatusCode = response.StatusCode
            };
        }

        public IBoxResponse<BoxUser> GetUser()
        {
            // The builder is passed as a method group, so a retry inside ExecuteV2 calls it again
            // and gets a fresh request.
            return ExecuteV2<BoxUser>(RequestBuilder.BuildGetUser);
        }

        public IBoxResponse<BoxFolder> GetFolderInformation(string id)
        {
            return ExecuteV2<BoxFolder>(() => RequestBuilder.BuildGetFolderInformation(id));
        }

        public IBoxResponse<BoxFile> GetFileInformation(string id)
        {
            return ExecuteV2<BoxFile>(() => RequestBuilder.BuildGetFileInformation(id));
        }

        public IBoxResponse<BoxCollection<Recent>> GetRecents(int limit, List<string> fields)
        {
            // Runs the async executor on the thread pool and blocks on Result, so the calling
            // thread waits. A BoxException thrown inside reaches the caller wrapped in an
            // AggregateException.
            return Task.Run(() => ExecuteV2Async<BoxCollection<Recent>>(() => RequestBuilder.BuildRecentsInformation(limit, fields))).Result;
        }

        public IBoxResponse<BoxCollection<BoxResource>> Search(string keyword, int limit, string type = null, List<string> ancestorIds = null, List<string> fields = null)
        {
            return ExecuteV2<BoxCollection<BoxResource>>(() => RequestBuilder.BuildSearchInformation(keyword, limit, type, ancestorIds, fields));
        }

        /// <summary>
        /// Pages through the folder 1000 entries at a time. With total_count 2500: offset 0 returns
        /// 1000 entries. Since 0+1000 &lt; 2500, offset becomes 1000. Since 1000+1000 &lt; 2500,
        /// offset becomes 2000. Then 2000+1000 is not &lt; 2500, so the loop stops after three
        /// requests with 2500 entries.
        /// </summary>
        public IBoxResponse<BoxCollection<BoxResource>> GetFolderItems(string id, List<string> fields = null)
        {
            const int LIMIT = 1000;
            int offset = 0;
            BoxCollection<BoxResource> data = new BoxCollection<BoxResource>() { entries = new List<BoxResource>() };
            IBoxResponse<BoxCollection<BoxResource>> response = null;
            // The lambda reads offset when it runs, so a retry inside ExecuteV2 asks again for the
            // same page.
            response = ExecuteV2<BoxCollection<BoxResource>>(() =>
                RequestBuilder.BuildGetFolderItems(id, offset, LIMIT, fields));
            if (response.ResponseObject != null && response.ResponseObject.entries != null)
            {
                data.entries.AddRange(response.ResponseObject.entries);
            }
            // Paging stops on a non-OK status, a missing body, an empty page, or once the next
            // offset would reach total_count.
            while (response.ResponseObject != null &&
                    response.StatusCode == HttpStatusCode.OK &&
                    offset + LIMIT < response.ResponseObject.total_count &&
                    response.ResponseObject.entries != null && response.ResponseObject.entries.Count > 0)
            {
                offset += LIMIT;
                response = ExecuteV2<BoxCollection<BoxResource>>(() =>
                    RequestBuilder.BuildGetFolderItems(id, offset, LIMIT, fields));
                data.entries.AddRange(response.ResponseObject.entries);
            }
            // The reported StatusCode is the one from the last page fetched.
            return new BoxResponse<BoxCollection<BoxResource>>() { ResponseObject = data, StatusCode = response.StatusCode };
        }

        public IBoxResponse<BoxFile> RenameFile(BoxFile file, string newName)
        {
            return ExecuteV2<BoxFile>(() => RequestBuilder.BuildUpdateFileInformation(file.Id, newName));
        }

        public IBoxResponse<BoxFolder> RenameFolder(BoxFolder folder, string newName)
        {
            return ExecuteV2<BoxFolder>(() => RequestBuilder.BuildUpdateFolderInformation(folder.Id, newName));
        }

        /// <summary>
        /// Builds an open-access link that allows preview but not download, then goes through the
        /// same path as CreateSharedLink.
        /// </summary>
        public IBoxResponse<BoxFile> GetSharedLink(BoxFile file)
        {
            BoxSharedLinkRequest sharedLinkRequest = new BoxSharedLinkRequest
            {
                Access = BoxSharedLinkAccessType.open.ToString(),
                Permissions = new BoxPermission() { CanDownload = false, CanPreview = true }
            };
            return CreateSharedLink(file.Id, sharedLinkRequest);
        }

        public IBoxResponse<BoxFile> RemoveSharedLink(BoxFile file)
        {
            return ExecuteV2<BoxFile>(() => RequestBuilder.BuildUpdateFileInformationRemoveSharedLink(file.Id));
        }

        /// <summary>
        /// Files and folders share BuildSharingRequest and differ only in the path segment.
        /// removeUnshareAt and fields go to the builder unchanged.
        /// </summary>
        public IBoxResponse<BoxFile> CreateSharedLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false,
            List<string> fields = null)
        {
            // The request is built inside the factory, so an invalid_token retry sends a fresh
            // request carrying only the new Authorization header.
            return ExecuteV2<BoxFile>(() => RequestBuilder.BuildSharingRequest("files", id, sharedLinkRequest, removeUnshareAt, fields));
        }

        public IBoxResponse<BoxFolder> CreateSharedFolderLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false,
            List<string> fields = null)
        {
            return ExecuteV2<BoxFolder>(() => RequestBuilder.BuildSharingRequest("folders", id, sharedLinkRequest, removeUnshareAt, fields));
        }

        public IBoxResponse<BoxFile> RemoveUnshareAt(string id)
        {
            // The request is created inside the factory, so a retry sends a fresh request. A JSON
            // null is sent as the unshared_at value.
            return ExecuteV2<BoxFile>(() =>
            {
                var request = new RestRequest($"files/{id}", Method.PUT) { RequestFormat = DataFormat.Json };
                // The serialized object is sent as the raw JSON request body, so unshared_at is
                // written as an explicit null instead of being dropped.
                request.AddParameter("application/json", JsonConvert.SerializeObject(new { shared_link = new { unshared_at = (string)null } }), ParameterType.RequestBody);
                return request;
            });
        }

        /// <summary>
        /// Unlike the file overload, this passes no access or permission settings; the folder
        /// builder decides what link is created.
        /// </summary>
        public IBoxResponse<BoxFolder> GetSharedLink(BoxFolder folder)
        {
            return ExecuteV2<BoxFolder>(() => RequestBuilder.BuildUpdateFolderInformationCreateSharedLink(folder.Id));
        }

        /// <summary>
        /// Asks whether an upload of this name and size into parentId would be accepted. Success is
        /// true only for 200. Statuses other than 200, 201, 204 and 401 throw BoxException from
        /// ValidateRestResponse, so a rejected preflight arrives as an exception.
        /// </summary>
        public IBoxResponse<BoxPreflight> PreFlightNewFile(string fileName, string parentId, long size)
        {
            IBoxResponse<BoxPreflight> response = ExecuteV2<BoxPreflight>(() => RequestBuilder.BuildPreFlightRequestNewFile(fileName, parentId, size));
            return new BoxResponse<BoxPreflight> { ResponseObject = response.ResponseObject, Success = response.StatusCode == HttpStatusCode.OK, StatusCode = response.StatusCode };
        }

        /// <summary>
        /// Same check as PreFlightNewFile for a new version of an existing file, with the same
        /// split between a Success flag and thrown errors.
        /// </summary>
        public IBoxResponse<BoxPreflight> PreFlightNewVersion(string fileId, long size)
        {
            IBoxResponse<BoxPreflight> response = ExecuteV2<BoxPreflight>(() => RequestBuilder.BuildPreFlightRequestNewVersion(fileId, size));
            return new BoxResponse<BoxPreflight> { ResponseObject = response.ResponseObject, Success = response.StatusCode == HttpStatusCode.OK, StatusCode = response.StatusCode };
        }

        /// <summary>
        /// Downloads into fileName plus "_temp". On success it replaces fileName with that file and
        /// compares its SHA1 to sha1. The returned task completes only when WebClient raises
        /// DownloadFileCompleted, and a cancelled token calls CancelAsync, which ends the task as
        /// canceled.
        /// </summary>
        public Task DownloadFile(string id, string fileName, string sha1, CancellationToken cancellationToken, IBoxProgress<int> progress)
        {
            var taskCompletionSource = new TaskCompletionSource<object>();
            var webClient = new WebClient() { Proxy = ClientInfo.Proxy };
            if (ClientInfo.UserAgent != null)
            {
                webClient.Headers.Add("user-agent", ClientInfo.UserAgent);
            }
            // The bearer header is fixed here. This path has no invalid_token retry, and a refresh
            // elsewhere during the download does not change the header.
            webClient.Headers.Add("Authorization", $"Bearer {Token.AccessToken}");
            DownloadProgressChangedEventHandler progressChangedHandler = null;
            if (progress != null)
            {
                progressChangedHandler = (sender, e) => progress.Report(e.ProgressPercentage);
                webClient.DownloadProgressChanged += progressChangedHandler;
            }
            AsyncCompletedEventHandler completedHandler = null;
            // Declared before assignment so the lambda can unsubscribe itself, and the progress
            // handler, the first time it runs.
            completedHandler =
                (sender, e) =>
                {
                    webClient.DownloadFileCompleted -= completedHandler;
                    if (progressChangedHandler != null)
                    {
                        webClient.DownloadProgressChanged -= progressChangedHandler;
                    }
                    if (e.Cancelled)
                    {
                        taskCompletionSource.SetCanceled();
                        return;
                    }

                    // UserState is the object array passed to DownloadFileAsync; element 0 is the
                    // final file name.
                    string targetFile = ((object[])e.UserState)[0].ToString();

                    string tempFile = $"{targetFile}_temp";
                    if (e.Error == null)
                    {
                        // File.Move throws if the destination exists, so any earlier file with
                        // that name is deleted first.
                        if (File.Exists(targetFile))
                        {
                            File.Delete(targetFile);
                        }
                        File.Move(tempFile, targetFile);
                        // string.Equals is ordinal, so sha1 must match ComputeSHA1's output
                        // exactly, including letter case.
                        if (FileChecksumCalculator.ComputeSHA1(targetFile).Equals(sha1))
                        {
                            Logging.Log("File passed SHA1 verification", Logging.LogLevel.Warning);
                            taskCompletionSource.SetResult(null);
                        }
                        else
                        {
                            Logging.LogError("SHA1 verification failed", Logging.LogLevel.Warning);
                            taskCompletionSource.SetException(new BoxException("SHA1 verification failed"));
                        }
                    }
                    else
                    {
                        // On a failed download the partial temp file is deleted, and the WebClient
                        // error becomes the task's exception.
                        File.Delete(tempFile);
                        taskCompletionSource.SetException(e.Error);
                    }
                };
            webClient.DownloadFileCompleted += completedHandler;
            // CancelAsync makes WebClient raise DownloadFileCompleted with Cancelled set, which
            // the handler above turns into a canceled task.
            cancellationToken.Register(webClient.CancelAsync);
            webClient.DownloadFileAsync(new Uri($"{BOX_API_URL}/files/{id}/content"), $"{fileName}_temp", new object[] { fileName, null });
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// preflightCheck must be non-null because its UploadUrl is the request target.
        /// destination.Id becomes the metadata parent. If the token is already cancelled, StartNew
        /// never runs UploadCore and the task is canceled.
        /// </summary>
        public Task<IBoxResponse<BoxFile>> UploadFile(string path, string fileName, BoxFolder destination, CancellationToken cancellationToken, IBoxProgress<int> progress, BoxPreflight preflightCheck)
        {
            return Task.Factory.StartNew(() => this.UploadCore(preflightCheck.UploadUrl, path, fileName, destination.Id, cancellationToken, progress), cancellationToken);
        }

        /// <summary>
        /// A null parentId makes WriteFile leave out the metadata part, so only the file bytes are
        /// posted to the preflight's upload URL.
        /// </summary>
        public Task<IBoxResponse<BoxFile>> UploadNewVersion(string path, string fileName, string fileId, CancellationToken cancellationToken, IBoxProgress<int> progress, BoxPreflight preflightCheck)
        {
            return Task.Factory.StartNew(() => this.UploadCore(preflightCheck.UploadUrl, path, fileName, null, cancellationToken, progress), cancellationToken);
        }

        public IBoxResponse<EventOptions> EventOptions()
        {
            return ExecuteV2<EventOptions>(RequestBuilder.BuildEventOptions);
        }

        /// <summary>
        /// streamPosition selects where in the event stream to start; limit defaults to 100 events.
        /// </summary>
        public IBoxResponse<UserEvents> UserEvents(string streamPosition, int limit = 100)
        {
            return ExecuteV2<UserEvents>(() => RequestBuilder.BuildUserEvents(streamPosition, limit));
        }

        /// <summary>
        /// Issues one GET to uri with no Authorization header and calls handler once with the
        /// parsed reply, then completes the task. Each further poll needs another call.
        /// Cancellation and transport errors end the task without calling handler.
        /// </summary>
        public Task LongPollSubscribe(Uri uri, LongPollHandler handler, CancellationToken cancellationToken)
        {
            Logging.LogInfo("Long Poll call to " + uri.AbsoluteUri);
            var taskCompletionSource = new TaskCompletionSource<object>();
            var webClient = new WebClient() { Proxy = ClientInfo.Proxy };
            if (ClientInfo.UserAgent != null)
            {
                webClient.Headers.Add("user-agent", ClientInfo.UserAgent);
            }

            DownloadStringCompletedEventHandler completedHandler = null;
            completedHandler =
                 (sender, e) =>
                 {
                     webClient.DownloadStringCompleted -= completedHandler;
                     if (e.Cancelled)
                     {
                         taskCompletionSource.SetCanceled();
                         return;
                     }
                     if (e.Error == null)
                     {
                         // Null JSON values are ignored during deserialization, so missing fields
                         // keep their defaults.
                         LongPollResponse response = new BoxJsonDeserializer(NullValueHandling.Ignore).Deserialize<LongPollResponse>(e.Result);
                         handler.Invoke(response);
                         taskCompletionSource.SetResult(null);
                     }
                     else
                     {
                         taskCompletionSource.SetException(e.Error);
                     }
                 };
            webClient.DownloadStringCompleted += completedHandler;
            cancellationToken.Register(webClient.CancelAsync);
            webClient.DownloadStringAsync(uri);
            return taskCompletionSource.Task;
        }


        public IBoxResponse<BoxFile> Lock(string fileId, DateTime? expiresAt, bool isDownloadPrevented)
        {
            return ExecuteV2<BoxFile>(() => RequestBuilder.Lock(fileId, expiresAt, isDownloadPrevented));
        }

        public IBoxResponse<BoxFile> Unlock(string fileId)
        {
            return ExecuteV2<BoxFile>(() => RequestBuilder.Unlock(fileId));
        }

        /// <summary>
        /// Writes a multipart/form-data body by hand: a metadata part only when parentId is not
        /// blank, then the file part, then the closing boundary. Header and footer are encoded
        /// first so ContentLength can be set exactly before streaming, and the file is streamed in
        /// chunks instead of being loaded whole.
        /// </summary>
        private static void WriteFile(HttpWebRequest request, string path, string fileName, string parentId, CancellationToken cancellationToken, IBoxProgress<int> progress)
        {
            var serializer = new BoxJsonDeserializer(NullValueHandling.Ignore);
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The boundary is dashes followed by the current tick count in lowercase hex, so
                // it differs between uploads.
                string boundary = $"---------------------{DateTime.Now.Ticks.ToString("x", NumberFormatInfo.InvariantInfo)}";
                var footerBuilder = new StringBuilder();
                var sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(parentId))
                {
                    // Serializes to {"name":fileName,"parent":{"id":parentId}}; this part carries
                    // the file name and destination.
                    var meta = new { name = fileName, parent = new { id = parentId } };
                    sb.Append("--" + boundary);
                    sb.Append("\r\n");
                    sb.AppendFormat("Content-Disposition: form-data; name=\"metadata\"");
                    sb.Append("\r\n");
                    sb.Append("Content-Type: application/json");
                    sb.Append("\r\n");
                    sb.Append("\r\n");
                    sb.Append(serializer.Serialize(meta));
                    sb.Append("\r\n");
                }
                sb.Append("--" + boundary);
                sb.Append("\r\n");
                // The filename attribute is a fixed placeholder; the real name is sent only in the
                // metadata part.
                sb.Append("Content-Disposition: form-data; name=\"file\"; filename=\"unused\"");
                sb.Append("\r\n");
                sb.Append("Content-Type: application/octet-stream");
                sb.Append("\r\n");
                sb.Append("\r\n");

                // The leading CRLF ends the file data, and the boundary followed by "--" closes
                // the multipart body.
                footerBuilder.Append("\r\n");
                footerBuilder.Append("--" + boundary + "--");
                footerBuilder.Append("\r\n");

                var headerBytes = Encoding.UTF8.GetBytes(sb.ToString());
                var footerBytes = Encoding.UTF8.GetBytes(footerBuilder.ToString());


                var length = fileStream.Length;

                // Example: a 300-byte header, a 10,000-byte file and a 50-byte footer give
                // ContentLength 10,350. HttpWebRequest needs exactly that many bytes written
                // before the stream closes normally.
                long contentLength = headerBytes.Length + length + footerBytes.Length;
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.ContentLength = contentLength;
                // -1 disables the timeout, so a large upload is not cut off by the default limit.
                request.Timeout = -1;
                request.Headers.Add("Content-MD5", FileChecksumCalculator.ComputeSHA1(path));
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    // The buffer is 8 KB or the file length if smaller. An empty file gives a
                    // zero-length buffer, Read returns 0, and no file bytes are written.
                    var buffer = new byte[(int)Math.Min(8 * 1024, length)];
                    long totalCount = 0;
                    int count;
                    while (!cancellationToken.IsCancellationRequested && (count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, count);
                        totalCount += count;
                        if (progress != null)
                        {
                            // The percentage is relative to contentLength, which includes header
                            // and footer, so in the example above 10,000 of 10,350 bytes reports
                            // 96, not 100.
                            progress.Report((int)((double)totalCount / contentLength * 100));
                        }
                    }
                    // If cancelled, the footer is withheld and the stream is closed short of
                    // ContentLength. The WebException this raises is swallowed only when its
                    // status is RequestCanceled; any other is rethrown.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        stream.Write(footerBytes, 0, footerBytes.Length);
                    }
                    else
                    {
                        try
                        {
                            stream.Close();
                        }
                        catch (WebException webException)
                        {
                            if (webException.Status != WebExceptionStatus.RequestCanceled)
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Configures headers, checks for cancellation, writes the body, then checks again so a
        /// cancelled upload throws OperationCanceledException instead of waiting for a response.
        /// The reply must be a collection whose first entry is the file; First throws if entries is
        /// empty.
        /// </summary>
        private IBoxResponse<BoxFile> UploadCore(string requestUriString, string path, string fileName, string parentId, CancellationToken cancellationToken, IBoxProgress<int> progress)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
            this.ConfigureRequest(httpWebRequest);
            cancellationToken.ThrowIfCancellationRequested();
            WriteFile(httpWebRequest, path, fileName, parentId, cancellationToken, progress);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string responseText;
                using (StreamReader streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
                {
                    responseText = streamReader.ReadToEnd();
                }
                // Any response that GetResponse returns without throwing is recorded as status OK.
                return new BoxResponse<BoxFile>
                {
                    ResponseObject = new BoxJsonDeserializer(NullValueHandling.Ignore).Deserialize<BoxCollection<BoxFile>>(responseText).entries.First<BoxFile>(),
                    StatusCode = HttpStatusCode.OK,
                    Success = true
                };
            }
            catch (WebException ex)
            {
                string text;
                // ex.Response is null for connection-level failures, so the original WebException
                // is rethrown then.
                if (ex.Response == null)
                {
                    throw;
                }
                using (StreamReader streamReader2 = new StreamReader(ex.Response.GetResponseStream()))
                {
                    text = streamReader2.ReadToEnd();
                }
                // An HTTP error's body becomes the BoxException message, and the error's status
                // code is copied onto the exception.
                throw new BoxException(text)
                {
                    StatusCode = ((HttpWebResponse)ex.Response).StatusCode
                };
            }
        }

        /// <summary>
        /// Applies the same proxy, user agent and bearer token as the REST path. Uploads get no
        /// invalid_token refresh.
        /// </summary>
        private void ConfigureRequest(HttpWebRequest request)
        {
            request.Proxy = ClientInfo.Proxy;
            if (ClientInfo.UserAgent != null)
            {
                request.UserAgent = ClientInfo.UserAgent;
            }
            request.Headers.Add("Authorization", $"Bearer {Token.AccessToken}");
        }

        /// <summary>
        /// Strips one surrounding pair of double quotes, so "\"invalid_token\"" becomes
        /// invalid_token. Null, or a value without both quotes, is returned unchanged.
        /// </summary>
        private static string RemoveQuotationMarks(string s)
        {
            if (s != null && s.StartsWith("\"") && s.EndsWith("\""))
            {
                return s.Substring(1, s.Length - 2);
            }

            return s;
        }

        /// <summary>
        /// Splits on ", " and then on '='. Example: Bearer realm="x", error="invalid_token" gives
        /// the keys "Bearer realm" and "error", with error mapped to invalid_token. A piece without
        /// '=' or a repeated key throws.
        /// </summary>
        private static Dictionary<string, string> ParseHeaderValue(string value)
        {
            return value.Split(new string[] { ", " }, StringSplitOptions.None)
                .Select(s => s.Split('='))
                .ToDictionary(p => p[0], p => RemoveQuotationMarks(p[1]));
        }

        /// <summary>
        /// True only for a 401 whose WWW-Authenticate header, matched case-insensitively, has
        /// error=invalid_token. Other 401s are not retried.
        /// </summary>
        private static bool IsInvalidTokenResponse(IRestResponse response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var header = response.Headers.FirstOrDefault(h => string.Equals(h.Name, "WWW-Authenticate", StringComparison.OrdinalIgnoreCase));
                string value;
                if (header != null && ParseHeaderValue((string)header.Value).TryGetValue("error", out value))
                {
                    return string.Equals(value, "invalid_token", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Short-circuit order matters. RefreshToken, which makes a network call and raises events,
        /// runs only when refresh is enabled and the response is an invalid_token 401.
        /// </summary>
        private bool ShouldRetryOperation(IRestResponse response)
        {
            return _tokenRefreshEnabled && IsInvalidTokenResponse(response) && RefreshToken();
        }

        /// <summary>
        /// Builds a RestClient with the client's proxy and a JSON handler that ignores null values.
        /// </summary>
        private RestClient GetRestClient(string url)
        {
            var client = new RestClient(url)
            {
                Proxy = ClientInfo.Proxy,
            };
            // Keeps RestSharp's default user agent when ClientInfo supplies none.
            client.UserAgent = ClientInfo.UserAgent ?? client.UserAgent;
            client.AddHandler("application/json", new BoxJsonDeserializer(NullValueHandling.Ignore));
            return client;
        }

        /// <summary>
        /// Reads Token at call time, so the request rebuilt after a refresh carries the new access
        /// token.
        /// </summary>
        private IRestRequest AddAuthHeader(IRestRequest request)
        {
            return request.AddHeader("Authorization", $"Bearer {Token.AccessToken}");
        }

        /// <summary>
        /// Throws BoxException only when RestSharp reports a transport-level Error. HTTP failures
        /// such as 400 come back with Success false and whatever the deserializer makes of the
        /// body. No bearer header is added, and there is no retry.
        /// </summary>
        private IBoxResponse<IOAuthSession> ExecuteOAuth2(Func<IRestRequest> request, string url)
        {
            Logging.LogInfo("ExecuteOAuth2");
            IRestClient client = RestClientFactory.CreateRestClient(url, ClientInfo);
            IRestResponse<OAuthSession> restResponse = client.Execute<OAuthSession>(request.Invoke());
            if (restResponse.ResponseStatus == ResponseStatus.Error)
            {
                Logging.LogError("ExecuteOAuth2 failed. Status code[{0}] Content[{1}]", restResponse.StatusCode, restResponse.Content);
                throw new BoxException(restResponse.Content)
                {
                    StatusCode = restResponse.StatusCode
                };
            }
            return new BoxResponse<IOAuthSession>
            {
                ResponseObject = Deserializer.Deserialize<OAuthSession>(restResponse),
                StatusCode = restResponse.StatusCode,
                Success = restResponse.StatusCode == HttpStatusCode.OK
            };
        }

        /// <summary>
        /// Calls the factory once, or twice on retry, so the resent request is new and carries only
        /// the refreshed header. Validation runs before the retry check, and 401 passes validation
        /// so the check can see it. The retried response is not validated, so a second failure is
        /// returned with Success false instead of thrown.
        /// </summary>
        private IBoxResponse<T> ExecuteV2<T>(Func<IRestRequest> request) where T : new()
        {
            Logging.LogInfo("ExecuteV2");
            IRestClient client = RestClientFactory.CreateRestClient(BOX_API_URL, ClientInfo);
            IRestResponse response = client.Execute(AddAuthHeader(request.Invoke()));
            ValidateRestResponse(response);
            if (ShouldRetryOperation(response))
            {
                Logging.LogInfo("ExecuteV2 Retry request");
                response = client.Execute(AddAuthHeader(request.Invoke()));
            }
            Logging.LogInfo("ExecuteV2 Status Code[{0}]", response.StatusCode);
            return CreateRestResponse<T>(response);
        }

        /// <summary>
        /// Same flow as ExecuteV2 with awaited sends. The token source is never cancelled, so it
        /// never aborts a send. The refresh in ShouldRetryOperation still runs synchronously
        /// between the two awaits.
        /// </summary>
        private async Task<IBoxResponse<T>> ExecuteV2Async<T>(Func<IRestRequest> request) where T : new()
        {
            Logging.LogInfo("ExecuteV2Async");
            IRestClient client = RestClientFactory.CreateRestClient(BOX_API_URL, ClientInfo);
            var cancellationTokenSource = new CancellationTokenSource();
            IRestResponse response = await client.ExecuteTaskAsync(AddAuthHeader(request.Invoke()), cancellationTokenSource.Token);
            ValidateRestResponse(response);
            if (ShouldRetryOperation(response))
            {
                Logging.LogInfo("ExecuteV2Async Retry request");
                response = await client.ExecuteTaskAsync(AddAuthHeader(request.Invoke()), cancellationTokenSource.Token);
            }
            Logging.LogInfo("ExecuteV2Async Status Code[{0}]", response.StatusCode);
            return CreateRestResponse<T>(response);
        }

        /// <summary>
        /// Lets 200, 201, 204 and 401 through. For example, 404 or 202 throws BoxException with the
        /// response body as message, and so does any transport Error whatever its status.
        /// </summary>
        private void ValidateRestResponse(IRestResponse restResponse)
        {
            if (restResponse.ResponseStatus == ResponseStatus.Error ||
            (restResponse.StatusCode != HttpStatusCode.OK &&
            restResponse.StatusCode != HttpStatusCode.NoContent &&
            restResponse.StatusCode != HttpStatusCode.Unauthorized &&
            restResponse.StatusCode != HttpStatusCode.Created))
            {
                Logging.LogError("ValidateRestResponse failed. Status code[{0}] Content[{1}]", restResponse.StatusCode, restResponse.Content);
                throw new BoxException(restResponse.Content)
                {
                    StatusCode = restResponse.StatusCode
                };
            }
        }

        /// <summary>
        /// Success is true only for 200, so a 201 or 204 that passed validation is still reported
        /// with Success false; callers such as Delete check StatusCode themselves.
        /// </summary>
        private IBoxResponse<T> CreateRestResponse<T>(IRestResponse restResponse) where T : new()
        {
            return new BoxResponse<T>
            {
                ResponseObject = Deserializer.Deserialize<T>(restResponse),
                StatusCode = restResponse.StatusCode,
                Success = restResponse.StatusCode == HttpStatusCode.OK
            };
        }
    }
}
