/*
 * Declares the calls the add-ins make to the cloud file store with the stored session: lookups,
 * listings, search, rename, delete, shared links, locks, events and file transfers. Results come
 * wrapped in IBoxResponse. Folder lookup, folder listing and the transfers return Tasks, and the
 * transfers also take a CancellationToken and an IBoxProgress<int> to report progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Calls to the cloud file service made with the stored session.
    /// </summary>
    public interface IBoxClientService
    {
        event EventHandler NewFileInfoAvailable;

        IBoxResponse<BoxFolder> CreateFolder(BoxFolder parent, string name);

        IBoxResponse<bool> Delete(BoxResource resource);

        Task<IBoxResponse<BoxFolder>> GetFolderInformationAsync(string id);

        IBoxResponse<BoxFile> GetFileInformation(string id);

        /// <summary>
        /// Async and sync forms of the same listing; in both, fields defaults to null, so a caller
        /// can leave the field list out.
        /// </summary>
        Task<IBoxResponse<BoxCollection<BoxResource>>> GetFolderItemsAsync(string id, List<string> fields = null);

        IBoxResponse<BoxCollection<BoxResource>> GetFolderItems(string id, List<string> fields = null);

        IBoxResponse<BoxCollection<BoxResource>> Search(string keyWord, string type = null, List<string> ancestorIds = null, List<string> fields = null);

        IBoxResponse<BoxFile> RenameFile(BoxFile file, string newName);

        IBoxResponse<BoxFolder> RenameFolder(BoxFolder folder, string newName);

        IBoxResponse<BoxUser> GetUser();

        IBoxResponse<bool> Logout();

        /// <summary>
        /// The file and folder forms take the same parameters and differ only in the type returned;
        /// removeUnshareAt defaults to false.
        /// </summary>
        IBoxResponse<BoxFile> CreateSharedLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null);

        IBoxResponse<BoxFolder> CreateSharedFolderLink(string id, BoxSharedLinkRequest sharedLinkRequest, bool removeUnshareAt = false, List<string> fields = null);

        IBoxResponse<BoxFile> GenerateSharedLink(BoxFile file);

        IBoxResponse<BoxFolder> GenerateSharedLink(BoxFolder folder);

        IBoxResponse<BoxCollection<Recent>> GetRecentsForUser();

        IBoxResponse<EventOptions> EventOptions();

        /// <summary>
        /// limit defaults to 100 when not given.
        /// </summary>
        IBoxResponse<UserEvents> UserEvents(string streamPosition, int limit = 100);

        /// <summary>
        /// Returns a Task and takes a cancellationToken; results go to handler rather than to a
        /// return value.
        /// </summary>
        Task LongPollSubscribe(Uri uri, LongPollHandler handler, CancellationToken cancellationToken);

        IBoxResponse<BoxFile> Lock(string fileId, DateTime? expiresAt, bool isDownloadPrevented);

        IBoxResponse<BoxFile> Unlock(string fileId);

        /// <summary>
        /// Returns a plain Task, so no response object reaches the caller, unlike the upload
        /// methods.
        /// </summary>
        Task DownloadFile(string id, string fileName, string sha1, CancellationToken cancellationToken, IBoxProgress<int> progress, bool refresh);

        Task<IBoxResponse<BoxFile>> UploadFile(string path, string fileName, BoxFolder destination, CancellationToken cancellationToken, IBoxProgress<int> progress);

        Task<IBoxResponse<BoxFile>> UploadNewVersion(string path, string fileName, string fileId, CancellationToken cancellationToken, IBoxProgress<int> progress);
    }
}
