/*
 * Sets the contract the add-in's services use to talk to the cloud file service: OAuth
 * authorization and refresh, file and folder reads, search, recents, renames, deletes, shared
 * links, preflight-checked uploads, downloads, the event stream with long polling, and file locks.
 * Most calls return an IBoxResponse carrying the object, status and success flag. The transfers
 * instead return tasks that take a cancellation token and an IBoxProgress<int>. IV2ClientInfo and
 * IRestClientFactory supply the identity and HTTP clients that requests are built with.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Box.FileSharing.Providers.V2;
using RestSharp;
using RestSharp.Deserializers;

namespace Box.FileSharing
{
    /// <summary>
    /// The client of the cloud file service's v2 API (BoxV2).
    /// </summary>
    public interface IBoxV2
    {
        event EventHandler<TokenRefreshedEventArgs> TokenRefreshed;
        event EventHandler TokenRefreshFailed;
        IV2ClientInfo ClientInfo { get; }
        IOAuthSession Token { get; set; }
        IRestClientFactory RestClientFactory { get; }
        IDeserializer Deserializer { get; }
        /// <summary>
        /// The code from the OAuth authorization step is exchanged for a session, and
        /// RefreshAccessToken renews that session.
        /// </summary>
        IBoxResponse<IOAuthSession> AuthorizeClient(string authorizationCode);
        IBoxResponse<IOAuthSession> RefreshAccessToken();
        IBoxResponse<bool> Logout();
        IBoxResponse<BoxFolder> CreateFolder(BoxFolder parent, string name);
        UploadClient CreateUploadClient();
        IBoxResponse<bool> Delete(BoxResource resource);
        IBoxResponse<BoxUser> GetUser();
        IBoxResponse<BoxFolder> GetFolderInformation(string id);
        IBoxResponse<BoxFile> GetFileInformation(string id);
        IBoxResponse<BoxCollection<Recent>> GetRecents(int limit, List<string> fields);
        /// <summary>
        /// RequestBuilder.BuildSearchInformation, which takes the same arguments, leaves out a null
        /// or empty type, ancestor list or field list.
        /// </summary>
        IBoxResponse<BoxCollection<BoxResource>> Search(string keyword, int limit, string type = null, List<string> ancestorIds = null, List<string> fields = null);
        IBoxResponse<BoxCollection<BoxResource>> GetFolderItems(string id, List<string> fields = null);
        IBoxResponse<BoxFile> RenameFile(BoxFile file, string newName);
        IBoxResponse<BoxFolder> RenameFolder(BoxFolder folder, string newName);
        IBoxResponse<BoxFile> GetSharedLink(BoxFile file);
        IBoxResponse<BoxFile> RemoveSharedLink(BoxFile file);
        IBoxResponse<BoxFile> CreateSharedLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null);
        IBoxResponse<BoxFolder> CreateSharedFolderLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null);
        IBoxResponse<BoxFile> RemoveUnshareAt(string id);
        IBoxResponse<BoxFolder> GetSharedLink(BoxFolder folder);
        /// <summary>
        /// A preflight sizes up an upload before any content is sent; its result is what UploadFile
        /// and UploadNewVersion take as preflightCheck.
        /// </summary>
        IBoxResponse<BoxPreflight> PreFlightNewFile(string fileName, string parentId, long size);
        IBoxResponse<BoxPreflight> PreFlightNewVersion(string fileId, long size);
        /// <summary>
        /// DownloadFile returns a bare Task, so its outcome is known only from how the task ends.
        /// </summary>
        Task DownloadFile(string id, string fileName, string sha1, CancellationToken cancellationToken, IBoxProgress<int> progress);
        Task<IBoxResponse<BoxFile>> UploadFile(string path, string fileName, BoxFolder destination, CancellationToken cancellationToken, IBoxProgress<int> progress, BoxPreflight preflightCheck);
        Task<IBoxResponse<BoxFile>> UploadNewVersion(string path, string fileName, string fileId, CancellationToken cancellationToken, IBoxProgress<int> progress, BoxPreflight preflightCheck);
        IBoxResponse<EventOptions> EventOptions();
        /// <summary>
        /// limit defaults to 100 events per call.
        /// </summary>
        IBoxResponse<UserEvents> UserEvents(string streamPosition, int limit = 100);
        Task LongPollSubscribe(Uri uri, LongPollHandler handler, CancellationToken cancellationToken);
        /// <summary>
        /// RequestBuilder.Lock, which takes the same arguments, sends no expiry when expiresAt is
        /// null.
        /// </summary>
        IBoxResponse<BoxFile> Lock(string fileId, DateTime? expiresAt, bool isDownloadPrevented);
        IBoxResponse<BoxFile> Unlock(string fileId);
    }

    /// <summary>
    /// Who the client is to the service: the app's OAuth id and secret, its proxy and user agent.
    /// </summary>
    public interface IV2ClientInfo
    {
        string ClientId { get; }
        string ClientSecret { get; }
        IWebProxy Proxy { get; }
        string UserAgent { get; }
    }

    public interface IRestClientFactory
    {
        /// <summary>
        /// Gives the caller an IRestClient for the given base url and client info.
        /// </summary>
        IRestClient CreateRestClient(string url, IV2ClientInfo client_info);
    }

    /// <summary>
    /// Posts file content to the service on the client's behalf.
    /// </summary>
    public abstract class UploadClient
    {
        public IWebProxy Proxy { get; set; }
        public string UserAgent { get; set; }
    }
}
