/*
 * Wraps an IBoxV2 client so that each call runs with the auth session held by the data store
 * service. Most calls go through ExecuteApiCall, which refreshes the token and retries once when a
 * call returns 401. Token refreshes are serialized by a named mutex, so only one refresher across
 * threads or processes sharing that name renews a given token. The new session is written back to
 * the data store for all later calls. Async variants run the synchronous call on the thread pool,
 * and uploads run a preflight check before sending the file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Box.FileSharing;
using RestSharp;

namespace Box.Backstage.Services
{
    public class BoxClientService : IBoxClientService
    {
        /// <summary>
        /// Named mutex that guards RefreshToken; because it is opened by name, separate processes
        /// using the same name wait on the same lock.
        /// </summary>
        private readonly Mutex _refreshMutex;
        /// <summary>
        /// Raised by GetFileInformation after every lookup, carrying whatever file object the
        /// response holds.
        /// </summary>
        public event EventHandler NewFileInfoAvailable;
        private readonly IBoxV2 boxClient;
        private readonly IDataStoreService dataStoreService;
        public BoxClientService(IBoxV2 boxClient, IDataStoreService dataStoreService)
        {
            this.boxClient = boxClient;
            this.dataStoreService = dataStoreService;
            // Opens the mutex if another instance already created it, otherwise creates it unowned
            // so the first RefreshToken caller can acquire it.
            if (!Mutex.TryOpenExisting("BoxOfficeRefreshMutex", out _refreshMutex))
            {
                _refreshMutex = new Mutex(false, "BoxOfficeRefreshMutex");
            }
        }

        public IBoxResponse<BoxFolder> CreateFolder(BoxFolder parent, string name)
        {
            return ExecuteApiCall(() => { return boxClient.CreateFolder(parent, name); });
        }

        public IBoxResponse<bool> Delete(BoxResource resource)
        {
            return ExecuteApiCall(() => { return boxClient.Delete(resource); });
        }

        public Task<IBoxResponse<BoxFolder>> GetFolderInformationAsync(string id)
        {
            // Runs the synchronous call on a thread-pool thread; a BoxException thrown by
            // ExecuteApiCall surfaces when the task is awaited rather than here.
            return Task.Factory.StartNew(() =>
            {
                return ExecuteApiCall(() => { return boxClient.GetFolderInformation(id); });
            });
        }

        public IBoxResponse<BoxFolder> GetFolderInformation(string id)
        {
            return ExecuteApiCall(() => { return boxClient.GetFolderInformation(id); });
        }

        public IBoxResponse<BoxFile> GetFileInformation(string id)
        {
            var response = ExecuteApiCall(() => { return boxClient.GetFileInformation(id); });
            var handler = NewFileInfoAvailable;
            // The handler is copied to a local first so a subscriber removed between the check and
            // the call cannot cause a null reference; it fires whatever the response status is.
            handler?.Invoke(this, new FileEventArgs { File = response.ResponseObject });
            return response;
        }

        public Task<IBoxResponse<BoxCollection<BoxResource>>> GetFolderItemsAsync(string id, List<string> fields = null)
        {
            return Task.Factory.StartNew(() =>
            {
                return ExecuteApiCall(() => { return boxClient.GetFolderItems(id, fields); });
            });
        }

        public IBoxResponse<BoxCollection<BoxResource>> GetFolderItems(string id, List<string> fields = null)
        {
            return ExecuteApiCall(() => { return boxClient.GetFolderItems(id, fields); });
        }

        public IBoxResponse<BoxCollection<BoxResource>> Search(string keyWord, string type = null,
            List<string> ancestorIds = null, List<string> fields = null)
        {
            return ExecuteApiCall(
                () => { return boxClient.Search(keyWord, Constants.MaxSearchResult, type, ancestorIds, fields); });
        }

        public IBoxResponse<BoxFile> RenameFile(BoxFile file, string newName)
        {
            return ExecuteApiCall(() => { return boxClient.RenameFile(file, newName); });
        }

        public IBoxResponse<BoxFolder> RenameFolder(BoxFolder folder, string newName)
        {
            return ExecuteApiCall(() => { return boxClient.RenameFolder(folder, newName); });
        }

        public IBoxResponse<BoxUser> GetUser()
        {
            return ExecuteApiCall(() => { return boxClient.GetUser(); });
        }

        public IBoxResponse<bool> Logout()
        {
            return ExecuteApiCall(() => { return boxClient.Logout(); });
        }

        public IBoxResponse<BoxFile> CreateSharedLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null)
        {
            return ExecuteApiCall(() => { return boxClient.CreateSharedLink(id, sharedLinkRequest, removeUnshareAt, fields); });
        }

        public Task<IBoxResponse<BoxFile>> CreateSharedLinkAsync(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null)
        {
            // Wraps the synchronous CreateSharedLink, so the same refresh-and-retry path applies
            // inside the task.
            return Task.Factory.StartNew(() => { return CreateSharedLink(id, sharedLinkRequest, removeUnshareAt, fields); });
        }

        public IBoxResponse<BoxFolder> CreateSharedFolderLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null)
        {
            return ExecuteApiCall(() => { return boxClient.CreateSharedFolderLink(id, sharedLinkRequest, removeUnshareAt, fields); });
        }
        
        public IBoxResponse<BoxFile> GenerateSharedLink(BoxFile file)
        {
            return ExecuteApiCall(() => { return boxClient.GetSharedLink(file); });
        }

        public IBoxResponse<BoxFile> RemoveSharedLink(BoxFile file)
        {
            return ExecuteApiCall(() => { return boxClient.RemoveSharedLink(file); });
        }

        public IBoxResponse<BoxFolder> GenerateSharedLink(BoxFolder folder)
        {
            return ExecuteApiCall(() => { return boxClient.GetSharedLink(folder); });
        }

        public IBoxResponse<BoxFile> RemoveUnshareAt(string id)
        {
            return ExecuteApiCall(() => { return boxClient.RemoveUnshareAt(id); });
        }

        public IBoxResponse<BoxCollection<Recent>> GetRecentsForUser()
        {
            return ExecuteApiCall(() => { return boxClient.GetRecents(Constants.MaxRecentsToFetch, Constants.Fields); });
        }

        public IBoxResponse<BoxPreflight> PreFlightNewFile(string fileName, string parentId, long size)
        {
            return ExecuteApiCall(() => { return boxClient.PreFlightNewFile(fileName, parentId, size); });
        }

        public IBoxResponse<BoxPreflight> PreFlightNewVersion(string fileId, long size)
        {
            return ExecuteApiCall(() => { return boxClient.PreFlightNewVersion(fileId, size); });
        }

        public IBoxResponse<EventOptions> EventOptions()
        {
            return ExecuteApiCall(() => { return boxClient.EventOptions(); });
        }

        public IBoxResponse<UserEvents> UserEvents(string streamPosition, int limit = 100)
        {
            return ExecuteApiCall(() => { return boxClient.UserEvents(streamPosition, limit); });
        }

        public Task LongPollSubscribe(Uri uri, LongPollHandler handler, CancellationToken cancellationToken)
        {
            // Passes straight to the client without ExecuteApiCall, so it uses whatever token the
            // client last held and gets no refresh or retry.
            return boxClient.LongPollSubscribe(uri, handler, cancellationToken);
        }

        public IBoxResponse<BoxFile> Lock(string fileId, DateTime? expiresAt, bool isDownloadPrevented)
        {
            return ExecuteApiCall(() => { return boxClient.Lock(fileId, expiresAt, isDownloadPrevented); });
        }

        public IBoxResponse<BoxFile> Unlock(string fileId)
        {
            return ExecuteApiCall(() => { return boxClient.Unlock(fileId); });
        }

        public Task DownloadFile(string id, string fileName, string sha1, CancellationToken cancellationToken, IBoxProgress<int> progress, bool refresh)
        {
            // Downloads bypass ExecuteApiCall: the stored session is loaded directly and there is
            // no automatic retry on 401.
            boxClient.Token = dataStoreService.AuthSession;
            if (refresh)
            {
                // With refresh set, the token is renewed before the download starts and then
                // reloaded from the store, because RefreshToken only saves the new session there.
                RefreshToken(boxClient.Token.AccessToken);
                boxClient.Token = dataStoreService.AuthSession;
            }
            return boxClient.DownloadFile(id, fileName, sha1, cancellationToken, progress);
        }

        public Task<IBoxResponse<BoxFile>> UploadFile(string path, string fileName, BoxFolder destination, CancellationToken cancellationToken, IBoxProgress<int> progress)
        {
            var fileLength = new System.IO.FileInfo(path).Length;
            // The preflight goes through ExecuteApiCall and may refresh the token, so the session
            // is reloaded from the store before the upload itself.
            var preflight = PreFlightNewFile(fileName, destination.Id, fileLength);
            if (preflight.StatusCode == HttpStatusCode.OK)
            {
                boxClient.Token = dataStoreService.AuthSession;
                return boxClient.UploadFile(path, fileName, destination, cancellationToken, progress, preflight.ResponseObject);
            }
            // Any preflight status other than OK is raised as a BoxException carrying that status,
            // and no upload is attempted.
            throw new BoxException { StatusCode = preflight.StatusCode };
        }

        public Task<IBoxResponse<BoxFile>> UploadNewVersion(string path, string fileName, string fileId, CancellationToken cancellationToken, IBoxProgress<int> progress)
        {
            var fileLength = new System.IO.FileInfo(path).Length;
            // Same pattern as UploadFile, but the preflight checks a new version of an existing
            // file id instead of a name in a folder.
            var preflight = PreFlightNewVersion(fileId, fileLength);
            if (preflight.StatusCode == HttpStatusCode.OK)
            {
                boxClient.Token = dataStoreService.AuthSession;
                return boxClient.UploadNewVersion(path, fileName, fileId, cancellationToken, progress, preflight.ResponseObject);
            }
            throw new BoxException { StatusCode = preflight.StatusCode };
        }

        private IBoxResponse<T> ExecuteApiCall<T>(Func<IBoxResponse<T>> apiCall)
        {
            // With no session the call is never made; callers get an Unauthorized BoxException
            // instead.
            var authSession = dataStoreService.AuthSession;
            if (authSession == null)
            {
                throw new BoxException { StatusCode = HttpStatusCode.Unauthorized };
            }
            boxClient.Token = authSession;
            var response = apiCall();
            // Only one retry: if the second call also returns 401, that response is returned as
            // is. If the refresh itself fails, RefreshToken throws an Unauthorized BoxException
            // out of this method.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Passes the token that just failed so RefreshToken can tell whether someone else
                // has already replaced it.
                RefreshToken(boxClient.Token.AccessToken);
                authSession = dataStoreService.AuthSession;
                boxClient.Token = authSession;
                response = apiCall();
            }
            return response;
        }


        private void RefreshToken(string currentToken)
        {
            try
            {
                // Blocks until no other thread or process is refreshing.
                _refreshMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // when the mutex is abandoned it means that the previous process that owned it 
                // was killed without releasing the mutex. As a consequences we assume that the previous process
                // completed the refresh while it was executed, so we don't have to refresh again
            }

            // WaitOne grants ownership even when it throws AbandonedMutexException, so the release
            // in the finally block is valid on both paths.
            try
            {
                // Refreshes only when the stored token is still the one that failed. Example: this
                // call got 401 with token A while another process already saved token B. The store
                // now holds B, so no refresh is made and ExecuteApiCall retries with B.
                if (dataStoreService.AuthSession != null && boxClient.Token != null &&
                    dataStoreService.AuthSession.AccessToken.Equals(currentToken))
                {
                    // Read before refreshing so the new session is saved under the same signed-in
                    // user.
                    var currentSignInUserId = dataStoreService.CurrentUserId;
                    var tokenResult = boxClient.RefreshAccessToken();
                    // A 200 status alone is not enough; the access and refresh tokens must both be
                    // non-empty before the stored session is replaced.
                    if (tokenResult.StatusCode == HttpStatusCode.OK &&
                        !string.IsNullOrEmpty(tokenResult.ResponseObject.AccessToken) &&
                        !string.IsNullOrEmpty(tokenResult.ResponseObject.RefreshToken))
                    {
                        dataStoreService.ReplaceAndSaveAuthSession(tokenResult.ResponseObject, currentSignInUserId);
                    }
                    else
                    {
                        throw new BoxException() { StatusCode = System.Net.HttpStatusCode.Unauthorized };
                    }
                }
            }
            finally
            {
                // Released in finally so that a failed refresh or the thrown BoxException does not
                // leave other refreshers blocked.
                _refreshMutex.ReleaseMutex();
            }
        }
    }
}
