using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// Holds no static state: the queues, the path map and the retry counter are all per instance,
    /// and the constructor wires it to the data store, the login manager and its own
    /// FileTransferCompleted event.
    /// </summary>
    public class FileViewManager : IFileViewManager
    {
        /// <summary>
        /// Counter to check whether we are in 1st or 2nd retry
        /// </summary>
        private int attempts; 
        /// <summary>
        /// Raised through CommonFunctions.FireEvent on each failed download attempt; retry paths
        /// raise it once before re-queuing and again at the end of the failed continuation, so one
        /// failure can produce two notifications.
        /// </summary>
        public event EventHandler DownloadFailed;
        /// <summary>
        /// Raised at the start of HandleUploadException, before the document is marked unsaved and
        /// before any status-specific dialog is shown.
        /// </summary>
        public event EventHandler UploadFailed;
        /// <summary>
        /// Raised by OnDocumentChanged and again after a background RegisterFileAndSaveToRecents
        /// has stored fresh metadata for an opened or merged file.
        /// </summary>
        public event EventHandler DocumentChanged;
        /// <summary>
        /// Raised whenever _fileMap is rebuilt by ReadLocalRecentInfo or gains or replaces an entry
        /// in SaveToFileMapAndLocalRecents.
        /// </summary>
        public event EventHandler BoxFilesListChanged;
        /// <summary>
        /// Invoked directly, not through FireEvent: once per download outcome (all tagged
        /// CloudDownloadError, with the success flag telling them apart) and once per
        /// ProcessUploads call in its finally block.
        /// </summary>
        public event EventHandler<MetricsEventArgs> SendMetrics;

        /// <summary>
        /// Injected collaborators; loginViewManager is also used to force a logout when the server
        /// answers 401 after a refresh or 403 during a synchronous download start.
        /// </summary>
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService messageService;
        private readonly ILoginViewManager loginViewManager;

        /// <summary>
        /// Substring looked for in the body of a 403 download response; when found and a cached
        /// copy exists, the cached file is opened instead of reporting an error.
        /// </summary>
        private const string AccessDeniedBlockedByShieldCode = "access_denied_blocked_by_shield_access_policy";

        /// <summary>The event triggered after the file transfer (download or upload).</summary>
        /// <remarks>
        /// The event args includes all we need to perform specific actions related to sharing.
        /// </remarks>
        public event EventHandler FileTransferCompleted;

        /// <summary>
        /// Each ProcessDownloads call takes only the front item; retry paths put the failed item
        /// back at the end and call ProcessDownloads again, so the retry handles this item next
        /// only when no other download is waiting.
        /// </summary>
        public Queue<DownloadRequestQueueItem> DownloadList { get; } = new Queue<DownloadRequestQueueItem>();
        /// <summary>
        /// Drained completely by the loop in ProcessUploads; HandleFileLockedBySomeoneElse puts an
        /// item back after a successful unlock and drains again.
        /// </summary>
        public Queue<UploadRequestQueueItem> UploadList { get; } = new Queue<UploadRequestQueueItem>();

        /// <summary>
        /// Keys are full local document paths as returned by CommonFunctions.FullDocumentName,
        /// values the BoxFile last downloaded to or uploaded from that path; the default comparer
        /// is ordinal and case-sensitive, so paths that differ only in case are separate keys.
        /// </summary>
        private readonly Dictionary<string, BoxFile> _fileMap = new Dictionary<string, BoxFile>();

        /// <summary>
        /// Fills the path map before any handler is attached, so ActiveDocumentIsBoxFile already
        /// works right after construction.
        /// </summary>
        public FileViewManager(IDataStoreService dataStoreService, IBoxClientService clientService, IMessageService messageService, ILoginViewManager loginViewManager)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
            this.messageService = messageService;
            this.loginViewManager = loginViewManager;
            // Reads whatever recents the data store holds now; later reads are driven by
            // LocalRecentReadComplete and by login or logout.
            ReadLocalRecentInfo();
            this.dataStoreService.LocalRecentReadComplete += DataStoreService_LocalRecentReadComplete;
            this.loginViewManager.UserLoggedIn += LoginViewManager_LoginLogout;
            this.loginViewManager.UserLoggedOut += LoginViewManager_LoginLogout;

            // Post-transfer actions (view in browser, share) are handled in one place by
            // subscribing to the class's own event.
            this.FileTransferCompleted += this.FileViewManager_FileTransferCompleted;
        }

        /// <summary>
        /// Rebuilds the path map each time the data store finishes loading local recents, replacing
        /// the whole map rather than merging into it.
        /// </summary>
        private void DataStoreService_LocalRecentReadComplete(object sender, EventArgs e)
        {
            ReadLocalRecentInfo();
        }

        /// <summary>Event handler triggered after the corresponding event gets fired.</summary>
        /// <remarks>
        /// As most of the actions related to the operations are async and they can not
        /// return any information, we are using events to either log some information
        /// or to provide specific actions requested by customer as part of the file
        /// transfer in order to avoid duplicated requests and optimize the tasks.
        /// </remarks>
        /// <param name="sender">Object sending the event.</param>
        /// <param name="e">Specific arguments for every event.</param>
        private void FileViewManager_FileTransferCompleted(object sender, EventArgs e)
        {
            // Every raise in this class passes FileTransferArgs, so the cast holds; the download
            // raises set only IsDownload, so for downloads neither branch below runs and only the
            // upload-success raise can trigger view or share.
            var args = (FileTransferArgs)e;

            // Check if this is a download followed by view on box
            if (args.IsViewOnBox)
            {
                // Opens the file's web page only after the upload has finished, so the page shows
                // the version just saved.
                ViewFileOnBox(args.File);
            }

            // Check if this is a download/upload followed by share request
            if (args.IsShare)
            {
                ShareViewManager.GetSharedLink(args.File);
            }
        }

        /// <summary>Checks if the active document is a saved (has a cached copy) Box file.</summary>
        public bool ActiveDocumentIsBoxFile => this._fileMap.ContainsKey(CommonFunctions.FullDocumentName());

        #region Download Methods

        /// <summary>
        /// Without downloadPath, the target is &lt;FilesDownloadPath&gt;\&lt;resource
        /// id&gt;\&lt;sanitized name&gt;; for example Id "42" and Name "Report.docx" give
        /// &lt;download folder&gt;\42\Report.docx. The per-id folder keeps same-named files apart.
        /// A non-null mergePath marks the request as a merge into that open document instead of a
        /// plain open.
        /// </summary>
        public void QueueDownload(BoxResource resource, string downloadPath = null, string mergePath = null)
        {
            // The full name has the file id not the file name.
            // This method to be called from outside the package.
            var fullFilePath = downloadPath ?? Path.Combine(Path.Combine(this.dataStoreService.FilesDownloadPath(), resource.Id), CommonFunctions.RemoveInvalidCharacters(resource.Name));
            // Queuing does not start anything; the caller must call ProcessDownloads for the item
            // to be fetched.
            this.DownloadList.Enqueue(new DownloadRequestQueueItem(resource, fullFilePath, mergePath));
        }

        /// <summary>
        /// Lets outside code raise DocumentChanged, the same event RegisterFileAndSaveToRecents
        /// raises after a file is registered.
        /// </summary>
        public void OnDocumentChanged()
        {
            CommonFunctions.FireEvent(this, this.DocumentChanged);
        }

        /// <summary>
        /// Set to true while Save or SaveLocally run, and reset in their finally blocks and in
        /// ProcessUploads' finally, so other code can tell an in-progress save from a user-driven
        /// one.
        /// </summary>
        public bool IsSaveAsOperation { get; private set; }

        /// <summary>
        /// When the saved local file matches the cloud copy, the page opens at once. Otherwise the
        /// user is asked: Yes saves and uploads with viewOnBox set, so the page opens from
        /// FileTransferCompleted after the upload succeeds; No opens the current cloud version;
        /// Cancel does nothing.
        /// </summary>
        public void ViewOnBox()
        {
            // Returns false for an unsaved document, a non-OK response or any exception, so every
            // one of those cases leads to the prompt.
            if (this.LocalAndCloudDocsAreSame())
            {
                // A true result implies the document is mapped, because a null
                // CurrentActiveBoxFile would have thrown inside LocalAndCloudDocsAreSame and made
                // it return false.
                ViewFileOnBox(this.CurrentActiveBoxFile());
                return;
            }

            var userChoice = this.messageService.ShowDialog(MessageBoxButtons.YesNoCancel, "UploadBeforeView");
            switch (userChoice)
            {
                // When some changes exist in the local file, they should be uploaded before view on box.
                case DialogResult.Yes:
                    // Save(true) flows through InitiateUpload, which queues only when the document
                    // is in the path map, and carries viewOnBox into the upload request.
                    this.Save(true);
                    break;

                // This option open the file in box regardless of any local changes.
                case DialogResult.No:
                    ViewFileOnBox(this.CurrentActiveBoxFile());
                    break;
            }
        }

        /// <summary>
        /// Builds the file's web address from its id and hands it to Process.Start, which opens it
        /// with the shell's default handler for that address.
        /// </summary>
        private static void ViewFileOnBox(BoxFile file)
        {
            Process.Start(string.Format("https://account.cloudfiles.example/file/{0}", file.Id));
        }

        #endregion

        #region Download and Upload

        /// <summary>
        /// Handles one queued download per call. It reads server metadata, decides between
        /// downloading and using the cached copy, and shows a modal progress window. The
        /// continuation that opens the file is scheduled on the caller's synchronization context,
        /// so it runs while that dialog pumps messages. downloadWithRefresh is passed to the
        /// client; a 401 without it leads to one retry with it set.
        /// </summary>
        public void ProcessDownloads(bool downloadWithRefresh)
        {
            try
            {
                // An empty queue is a no-op, and the item is dequeued before any check below, so
                // early returns drop it from the queue.
                if (this.DownloadList.Count <= 0 || this.attempts > 1)
                {
                    return;
                }

                var downloadRequestQueueItem = this.DownloadList.Dequeue();
                // The cast requires a BoxFile resource; any other resource throws and lands in the
                // outer catch, which shows the generic opening error.
                var fileInfo = (BoxFile)downloadRequestQueueItem.Resource;
                var directoryPath = Path.GetDirectoryName(downloadRequestQueueItem.DownloadPath);
                var fullFileName = downloadRequestQueueItem.DownloadPath;

                // Creates the per-id folder on first download; DirectoryInfo.Create also builds
                // missing parent folders.
                var directory = new DirectoryInfo(directoryPath);
                if (!directory.Exists)
                {
                    directory.Create();
                }

                // The same progress and token are given to the client call and the window, so
                // cancelling in the window cancels the download.
                var progress = new BoxProgress();
                var tokenSource = new CancellationTokenSource();

                // need non-model window to be able to close wopi window after document open.
                var window = new ProgressWindow(progress, tokenSource, fileInfo.Name, true);

                if (SwitchToOpenFile(fullFileName))
                {
                    return;
                }

                // A cached file that cannot be opened exclusively is treated as already open; the
                // user is told and the dequeued item is not retried.
                if (this.IsFileLocked(fullFileName))
                {
                    this.messageService.ShowDialog(MessageBoxButtons.OK, "FileAlreadyOpen");
                    return;
                }
                // Server metadata is fetched synchronously even when a cached copy exists, because
                // its SHA-1 is needed for the comparison below.
                var boxFileInfo = this.clientService.GetFileInformation(fileInfo.Id).ResponseObject;
                var fileExistsInCache = File.Exists(fullFileName);
                if (fileExistsInCache)
                {
                    Logging.LogInfo("File exists in cache");
                    // Overwrites the hash on the queued resource with the cached file's hash, so
                    // NewVersionExists compares cache against server rather than against stale
                    // metadata.
                    fileInfo.Sha1 = CommonFunctions.GetSha1(fullFileName);
                }

                // Either hash being null gives false; that only matters with a cache present,
                // since a missing cache forces a download below anyway.
                var newVersionExists = NewVersionExists(fileInfo, boxFileInfo);
                // From here fileInfo is the server's metadata, so the id and SHA-1 handed to
                // DownloadFile are the server's current ones; the queued item's Resource keeps the
                // earlier object.
                fileInfo = boxFileInfo;

                var downloadFileTime = Stopwatch.StartNew();
                var resultDetails = string.Empty;
                // These locals are captured by the continuations and updated there before
                // SendMetrics reads them.
                var downloadSuccessful = false;

                Task task = null;
                // Decision example: cache missing → download; cache hash "ab12" and server "AB12"
                // → equal ignoring case → open cache; cache "ab12" and server "cd34" → download;
                // any null hash with a cache present → open cache.
                if (newVersionExists || !fileExistsInCache)
                {
                    Logging.LogInfo("New Version of the file exists in the server");
                    try
                    {
                        // A synchronous throw from DownloadFile leaves task null, and the method
                        // then returns without opening any file.
                        task = this.clientService.DownloadFile(fileInfo.Id, fullFileName, fileInfo.Sha1, tokenSource.Token, progress, downloadWithRefresh);
                    }
                    catch (BoxException e)
                    {
                        Logging.LogException(e);
                        resultDetails = $"Error: {e.StatusCode}, Details: {e}";

                        // A synchronous 403 logs the user out and asks them to sign in again;
                        // every other BoxException here only records metrics.
                        if (e.StatusCode == HttpStatusCode.Forbidden)
                        {
                            Logging.LogError("User is not forbidden. Logout.");
                            this.loginViewManager.Logout();
                            this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileLogin");
                        }

                        // The elapsed time is reported as 0 because nothing was transferred.
                        SendMetrics.Invoke(this, new MetricsEventArgs(downloadSuccessful, resultDetails, 0, EventType.CloudDownloadError));
                        return;
                    }
                }

                // the first task to validate the flow of download outside COM add-in
                // the second task to validate if an exception happens during the task
                if (task != null)
                {
                    // FromCurrentSynchronizationContext needs a synchronization context on the
                    // calling thread; without one it throws, which the outer catch turns into the
                    // generic opening error.
                    task.ContinueWith((t) =>
                    {
                        // Success means no exception and not canceled; a canceled task with no
                        // exception skips both branches and only sends metrics with success false.
                        if (t.Exception == null && t.Status != TaskStatus.Canceled)
                        {
                            this.attempts = 0;
                            this.FileTransferCompleted?.Invoke(this, new FileTransferArgs { IsDownload = true });
                            // OpenFile queues thread-pool work, so the file may still be opening
                            // when downloadSuccessful is set.
                            this.OpenFile(downloadRequestQueueItem);
                            downloadSuccessful = true;
                        }
                        else if (t.Exception != null)
                        {
                            Logging.LogException(t.Exception);
                            // AggregateException.InnerException is the first wrapped exception, so
                            // only that one decides which branch handles the failure.
                            var webException = t.Exception.InnerException as WebException;
                            if (webException != null)
                            {
                                Logging.LogException(webException);
                                var webResponse = webException.Response as HttpWebResponse;
                                if (webResponse != null)
                                {
                                    resultDetails = $"Error: {webResponse.StatusDescription}";
                                    Logging.LogError("Status Code = {0}, Status Message = {1}", webResponse.StatusCode, webResponse.StatusDescription);
                                    switch (webResponse.StatusCode)
                                    {
                                        case HttpStatusCode.Unauthorized:
                                            // The first 401 re-queues the item and retries with
                                            // downloadWithRefresh true, which opens a second,
                                            // nested progress dialog; a 401 during that retry
                                            // falls through to logout.
                                            if (!downloadWithRefresh)
                                            {
                                                CommonFunctions.FireEvent(this, this.DownloadFailed);
                                                this.DownloadList.Enqueue(downloadRequestQueueItem);
                                                this.ProcessDownloads(true);
                                                break;
                                            }
                                            Logging.LogError("User is not authorized. Logout.");
                                            this.loginViewManager.Logout();
                                            this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileLogin");
                                            break;
                                        case HttpStatusCode.Forbidden:
                                            // The 403 body is read to tell a shield-policy block
                                            // apart from an ordinary permission denial.
                                            var dataMessage = CommonFunctions.ReadStream(webResponse.GetResponseStream());
                                            if (!string.IsNullOrEmpty(dataMessage) && dataMessage.Contains(AccessDeniedBlockedByShieldCode))
                                            {
                                                Logging.LogInfo("File is under Shield.");
                                                // A shield block with a cached copy opens that copy
                                                // as if the download had worked, but
                                                // downloadSuccessful stays false for metrics.
                                                if (fileExistsInCache)
                                                {
                                                    Task.Factory.StartNew(() =>
                                                    {
                                                        this.attempts = 0;
                                                        this.FileTransferCompleted?.Invoke(this, new FileTransferArgs { IsDownload = true });
                                                        this.OpenFile(downloadRequestQueueItem);
                                                    });
                                                }
                                                else
                                                {
                                                    this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileAccessDeniedByShield");
                                                }

                                                break;
                                            }

                                            this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFilePermission");
                                            break;
                                        case HttpStatusCode.NotFound:
                                            this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileNotFound");
                                            break;
                                        default:
                                            this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileGeneric");
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // Any non-web inner exception is labelled as retrying in metrics,
                                // but only a BoxException actually retries.
                                var boxException = t.Exception.InnerException as BoxException;
                                resultDetails = "Inner Exception, will retry download";
                                if (boxException != null)
                                {
                                    // Retry example: first BoxException → attempts goes 0→1 and
                                    // the item is re-queued without refresh; if that retry fails
                                    // the same way, attempts is reset to 0 and the verification
                                    // error is shown instead of a third try.
                                    if (this.attempts == 0)
                                    {
                                        this.attempts++;
                                        CommonFunctions.FireEvent(this, this.DownloadFailed);
                                        this.DownloadList.Enqueue(downloadRequestQueueItem);
                                        this.ProcessDownloads(false);
                                    }
                                    else //2nd attempt, display error message
                                    {
                                        this.attempts = 0;
                                        Logging.LogError("Second attempt failed verifying SHA1 for file {0}", fullFileName);
                                        this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorVerifyingTheFile");
                                    }
                                }
                       
                            }
                            CommonFunctions.FireEvent(this, this.DownloadFailed);
                        }

                        // Sent after every completion, including ones whose recursive retry sends
                        // its own metrics, so one user action can report several download events.
                        SendMetrics.Invoke(this, new MetricsEventArgs(downloadSuccessful, resultDetails, downloadFileTime.ElapsedMilliseconds, EventType.CloudDownloadError));
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    // ShowDialog blocks here in a modal message loop; the continuation above runs
                    // inside that loop.
                    window.ShowDialog();
                }
                else
                {
                    // The cached copy is opened once the dialog below pumps messages, so the window it
                    // closes is shown first; OpenFile itself queues a pool work item.
                    Task.Factory.StartNew(() =>
                    {
                        this.attempts = 0;
                        this.FileTransferCompleted?.Invoke(this, new FileTransferArgs { IsDownload = true });
                        this.OpenFile(downloadRequestQueueItem);
                        downloadSuccessful = true;
                        resultDetails = "File loaded from cache";
                        SendMetrics.Invoke(this, new MetricsEventArgs(downloadSuccessful, resultDetails, 0, EventType.CloudDownloadError));
                    }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

                    window.ShowDialog();
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception from the steps above, including from a nested retry,
                // ends in the generic opening error; the item is not re-queued.
                this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileGeneric");
                Logging.LogException(e);
            }
        }

        /// <summary>
        /// Folder uploads need a SavingFileFormat, because ProcessUploadToFolder reads its
        /// FileFormat unconditionally; file uploads need it only when path is blank, which is why
        /// InitiateUpload can pass null with a path. The destination decides the route: file set →
        /// new version, only folder set → new file, neither → logged and skipped.
        /// </summary>
        public void QueueUpload(string fileName, string path, object fileFormat, BoxFile destinationFile, BoxFolder destinationFolder, bool isShareRequest, bool isViewRequest)
        {
            var request = new UploadRequest { FileName = fileName, FilePath = path, DestinationFile = destinationFile, DestinationFolder = destinationFolder, SaveFileFormat = fileFormat };
            this.UploadList.Enqueue(new UploadRequestQueueItem(request, isShareRequest, isViewRequest));
        }

        /// <summary>
        /// Runs on the UI context after an upload task ends and sorts the outcome into four cases
        /// in a fixed order, so a cancellation wins even when the upload itself had already
        /// finished.
        /// </summary>
        private void HandleUploadFileResponse(UploadRequestQueueItem queueItem, string fullPath, Task<IBoxResponse<BoxFile>> task, CancellationToken cancellationToken)
        {
            // Case 1: user canceled transference
            if (cancellationToken.IsCancellationRequested)
            {
                Logging.LogInfo("File upload failed. User canceled transference. File[{0}]]", queueItem.UploadRequest.FileName);

                // force delete the created file on box
                if (queueItem.UploadRequest != null
                    && task.Status == TaskStatus.RanToCompletion
                    && task.Result?.ResponseObject != null
                    && queueItem.UploadRequest.DestinationFolder != null)
                {
                    var deleteFileResponse = this.clientService.Delete(task.Result.ResponseObject);
                    Logging.LogInfo("Delete file process result: {0}", deleteFileResponse.ResponseObject);
                }

                // Marking the document unsaved keeps the host's own save prompt active after a
                // cancelled upload.
                CommonFunctions.SetDocumentAsUnsaved();
                return;
            }

            // the returned BoxFile should not be null
            if (!(task.Exception is null) || task.Result is null || task.Result.ResponseObject is null)
            {
                // Case 2: there is an exception due upload the file.
                // The upload code is wrapping any exception in AggregateException, because of this, we need to verify
                // if any exception occurred in task.Exception.InnerException.
                if (task.Exception?.InnerException is BoxException err)
                {
                    this.HandleUploadException(err, queueItem);
                    return;
                }

                // Case 3: unhandled error on upload.
                Logging.LogDebug("Unknown error occured while uploading file. File[{0}], Path[{1}]", queueItem.UploadRequest.FileName, queueItem.UploadRequest.FilePath);
                Logging.LogException(task.Exception);
                // No exception is passed, so the dialog always uses the general saving message
                // key.
                this.ShowGenericUploadError();
                return;
            }

            // Case 4: the upload operation succeeded.
            Logging.LogDebug("File upload succeeded. File[{0}], Path[{1}]", queueItem.UploadRequest.FileName, queueItem.UploadRequest.FilePath);
            var boxFile = task.Result.ResponseObject;
            // fullPath is the temp copy for folder uploads or the document path for new versions;
            // mapping it makes later saves of that document upload new versions of this file.
            this.SaveToFileMapAndLocalRecents(fullPath, boxFile, this.dataStoreService.CurrentUserId);

            // The only raise that carries the file and the share and view flags, which
            // FileViewManager_FileTransferCompleted acts on.
            this.FileTransferCompleted?.Invoke(this, new FileTransferArgs { File = boxFile, IsDownload = false, IsShare = queueItem.IsShareRequest, IsViewOnBox = queueItem.IsViewOnBoxRequest });
        }

        /// <summary>
        /// Saves the active document under a sanitized name into a new temp folder, uploads it as a
        /// new file into the destination folder, and blocks in a modal progress dialog until the
        /// continuations finish.
        /// </summary>
        private void ProcessUploadToFolder(UploadRequestQueueItem queueItem)
        {
            Logging.LogDebug("Enter");
            var fileName = queueItem.UploadRequest.FileName;
            var fileFormat = ((SavingFileFormat)queueItem.UploadRequest.SaveFileFormat).FileFormat;
            var destinationFolder = queueItem.UploadRequest.DestinationFolder;
            Logging.LogInfo("filename={0}, destination folder={1}", fileName, destinationFolder.Id);
            var fileExtension = CommonFunctions.GetFileExtension(fileName);
            Logging.LogDebug("File extension = {0}", fileExtension);
            var localFileName = CommonFunctions.RemoveInvalidCharacters(fileName);
            Logging.LogInfo("LocalFileName={0}", localFileName);

            // This call is outside the try below, so a BoxException it throws goes to
            // ProcessUploads' catch and its generic error rather than to HandleUploadException.
            var fullPath = this.SaveLocally(localFileName, fileFormat);
            Logging.LogInfo("fullPath={0}", fullPath);
            try
            {
                var progress = new BoxProgress();
                var tokenSource = new CancellationTokenSource();
                // The unsanitized fileName is the cloud-side name, while fullPath points at the
                // sanitized local copy.
                var task = this.clientService.UploadFile(fullPath, fileName, destinationFolder, tokenSource.Token, progress);

                var progressWindow = new ProgressWindow(progress, tokenSource, fileName);
                // The first continuation disables Cancel before handling the response, so the user
                // cannot cancel while the result is being processed.
                task.ContinueWith(
                        t =>
                            {
                                progressWindow.DisableCancelButton();
                                this.HandleUploadFileResponse(queueItem, fullPath, t, tokenSource.Token);
                            },
                        TaskScheduler.FromCurrentSynchronizationContext()).ContinueWith(t =>
                            {
                                try
                                {
                                    if (!progressWindow.IsDisposed)
                                    {
                                        progressWindow.Hide();
                                    }
                                }
                                catch (ObjectDisposedException)
                                {
                                    Logging.LogDebug("ObjectDisposedException Method: ProcessUploadToFolder Message: Progress window is disposed.");
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());

                // Hiding a form shown with ShowDialog ends its modal loop, so this call returns
                // once the second continuation has run.
                progressWindow.ShowDialog();
            }
            catch (BoxException e)
            {
                this.HandleUploadException(e, queueItem);
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                this.ShowGenericUploadError();
            }

            Logging.LogDebug("Exit");
        }

        /// <summary>
        /// Uploads a new version of a mapped file. It saves a temp copy first if there is no path,
        /// stops for a lock held by someone else, and asks the user when the server copy changed
        /// since it was last recorded.
        /// </summary>
        private void ProcessUploadFile(UploadRequestQueueItem queueItem)
        {
            var fileName = queueItem.UploadRequest.FileName;
            var fullPath = queueItem.UploadRequest.FilePath;
            var fileFormat = (SavingFileFormat)queueItem.UploadRequest.SaveFileFormat;
            var destinationFile = queueItem.UploadRequest.DestinationFile;

            try
            {
                // if the file destination is null, a file needs to be created and save it locally.
                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    fullPath = this.SaveLocally(CommonFunctions.RemoveInvalidCharacters(fileName), fileFormat.FileFormat);
                }

                // Server metadata is needed only for the version comparison below.
                var boxFile = this.clientService.GetFileInformation(destinationFile.Id).ResponseObject;
                // A lock held by the current user does not block the upload; a lock held by anyone
                // else shows the unlock or save-as prompt instead.
                if (this.FileLockUnlockManager.IsFileLocked && !this.FileLockUnlockManager.IsLockedByCurrentUser())
                {
                    this.HandleFileLockedBySomeoneElse(queueItem); return;
                }

                // Compares the hash stored in the path map at the last transfer with the server's;
                // for example stored "aa11" and server "bb22" means someone else saved a newer
                // version.
                if (NewVersionExists(destinationFile, boxFile))
                {
                    var mergeDocumentsForm = new MergeDocumentsForm();
                    mergeDocumentsForm.ShowDialogWithInvoke("SaveFileNewVersionExistsGroupBox", fileName);
                    switch (mergeDocumentsForm.UserChoice())
                    {
                        case VersionMismatchUserChoices.Merge:
                            // The server version goes to a random temp folder with mergePath set
                            // to this document, so OpenFile merges it into the open document
                            // instead of opening it; no upload happens in this call.
                            QueueDownload(destinationFile, this.GetTempFilePath(fileName), fullPath);
                            ProcessDownloads(true);
                            return;
                        case VersionMismatchUserChoices.Cancel:
                            // Any choice other than Merge or Cancel falls through and uploads,
                            // replacing the newer server version.
                            return;
                    }
                }

                var fileId = queueItem.UploadRequest.DestinationFile.Id;
                var progress = new BoxProgress();
                var tokenSource = new CancellationTokenSource();
                var task = this.clientService.UploadNewVersion(fullPath, fileName, fileId, tokenSource.Token, progress);

                var progressWindow = new ProgressWindow(progress, tokenSource, fileName);
                task.ContinueWith(
                        t =>
                            {
                                progressWindow.DisableCancelButton();
                                this.HandleUploadFileResponse(queueItem, fullPath, t, tokenSource.Token);
                            },
                        TaskScheduler.FromCurrentSynchronizationContext()).ContinueWith(t =>
                            {
                                try
                                {
                                    if (!progressWindow.IsDisposed)
                                    {
                                        progressWindow.Hide();
                                    }
                                }
                                catch (ObjectDisposedException)
                                {
                                    Logging.LogDebug("ObjectDisposedException Method: ProcessUploadFile Message: Progress window is disposed.");
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());

                progressWindow.ShowDialog();
            }
            catch (BoxException e)
            {
                // Only BoxException is handled here; any other exception propagates to
                // ProcessUploads' catch.
                this.HandleUploadException(e, queueItem);
            }    
        }

        /// <summary>
        /// Drains the upload queue one item at a time; each item blocks in its own modal progress
        /// dialog, so items finish in order. Metrics are sent once for the whole batch.
        /// </summary>
        public void ProcessUploads()
        {
            var details = string.Empty;
            var successful = true;
            var newUpload = false;
            var uploadTimeWatch = Stopwatch.StartNew();
            try
            {
                // The file count is taken before draining, so items queued again during the loop
                // are not included.
                details = $"Number of files: {this.UploadList.Count}";

                while (this.UploadList.Count > 0)
                {
                    var queueItem = this.UploadList.Dequeue();
                    var uploadRequest = queueItem.UploadRequest;
                    newUpload = IsNewUpload(uploadRequest);
                    Logging.LogDebug("Upload file[{0}] from path[{1}]", uploadRequest.FileName, uploadRequest.FilePath);

                    if ((queueItem.UploadRequest.DestinationFile == null) && (queueItem.UploadRequest.DestinationFolder != null))
                    {
                        Logging.LogDebug("Upload file to folder: {0}", queueItem.UploadRequest.DestinationFolder.Name);
                        this.ProcessUploadToFolder(queueItem);
                    }
                    else if (queueItem.UploadRequest.DestinationFile != null)
                    {
                        Logging.LogDebug("Upload file as file: {0}", queueItem.UploadRequest.DestinationFile.Name);
                        this.ProcessUploadFile(queueItem);
                    }
                    else
                    {
                        Logging.LogError("Both destination folder and destination file are null");
                    }
                }
            }
            catch (SemaphoreFullException)
            {
                // semaphore is full
            }
            catch (Exception e)
            {
                // Any unexpected exception stops the loop, leaving later items in the queue, and
                // marks the batch as failed for metrics.
                Logging.LogException(e);
                this.ShowGenericUploadError();
                successful = false;
                details = e.ToString();
            }
            finally
            {
                //Release semaphore to allow closing
                IsSaveAsOperation = false;
                // Runs on every path, including an empty queue, so each ProcessUploads call
                // releases the closing semaphore once.
                CommonFunctions.ReleaseClosingDocumentSemaphore();
                // newUpload reflects only the last item dequeued; for example a folder upload
                // followed by a file upload is reported as CloudUploadNewVersion, and an empty
                // queue is reported the same way.
                SendMetrics(this, new MetricsEventArgs(successful, details, uploadTimeWatch.ElapsedMilliseconds, newUpload ? EventType.CloudCreate : EventType.CloudUploadNewVersion));
            }
        }

        /// <summary>
        /// Saves the active document in place, marks it saved and uploads it if it is mapped. The
        /// result is false only when the host raised a COMException; other exceptions are logged
        /// and the method still returns true.
        /// </summary>
        public bool Save(bool viewOnBox = false)
        {
            bool available = true;
            try
            {
                IsSaveAsOperation = true;
                CommonFunctions.Save();
                CommonFunctions.SetDocumentAsSaved();
                this.InitiateUpload(viewOnBox);
            }
            catch (COMException ex)
            {
                Logging.LogException(ex);
                available = false;
                this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorSavingFileException");
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
            finally
            {
                IsSaveAsOperation = false;
            }
            return available;
        }

        /// <summary>
        /// Only documents in the path map are uploaded; an unmapped document is saved locally by
        /// Save but nothing is queued.
        /// </summary>
        public void InitiateUpload(bool viewOnBox)
        {
            var fullFileName = CommonFunctions.FullDocumentName();
            var filename = CommonFunctions.DocumentName();
            if (this._fileMap.ContainsKey(fullFileName))
            {
                var boxFile = this._fileMap[fullFileName];
                // The path is passed, so ProcessUploadFile uploads the saved document directly
                // instead of saving a temp copy, which is why a null format works here.
                this.QueueUpload(filename, fullFileName, null, boxFile, null, false, viewOnBox);
                // Drains the whole queue, so any uploads queued earlier are sent in this same
                // call.
                this.ProcessUploads();
            }
        }

        public string CurrentFileName()
        {
            return CommonFunctions.DocumentName();
        }

        public BoxFile CurrentActiveBoxFile()
        {
            var fullFileName = CommonFunctions.FullDocumentName();
            // Returns null for documents that were never downloaded or uploaded through this
            // manager.
            return !this._fileMap.ContainsKey(fullFileName) ? null : this._fileMap[fullFileName];
        }

        /// <summary>
        /// Marks the document unsaved before the message so the host still treats the changes as
        /// pending.
        /// </summary>
        private void ShowGenericUploadError(BoxException ex = null)
        {
            var messageKey = GetErrorMessageKey(ex);
            CommonFunctions.SetDocumentAsUnsaved();
            this.messageService.ShowDialog(MessageBoxButtons.OK, messageKey);
        }

        /// <summary>
        /// Picks "ErrorSavingFileException" only when the inner exception's exact type is
        /// COMException; subclasses, a null exception or a null inner exception give
        /// "ErrorSavingGeneral".
        /// </summary>
        private static string GetErrorMessageKey(BoxException exception)
        {
            var messageKey = "ErrorSavingGeneral";

            try
            {
                if (exception?.InnerException != null && exception.InnerException.GetType() == typeof(COMException))
                {
                    messageKey = "ErrorSavingFileException";
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }

            return messageKey;
        }

        #endregion

        #region FileMap, LocalRecents

        /// <summary>
        /// Rebuilds the map from the data store's recents, keeping only entries whose item is a
        /// BoxFile. A null recents list leaves the map empty but still raises the change event, and
        /// a duplicate FullPath makes Dictionary.Add throw.
        /// </summary>
        public void ReadLocalRecentInfo()
        {
            this._fileMap.Clear();
            this.dataStoreService.LocalRecents?.ForEach(localRecent =>
            {
                if (localRecent.Recent.Item is BoxFile)
                {
                    this._fileMap.Add(localRecent.FullPath, (BoxFile)localRecent.Recent.Item);
                }
            });

            CommonFunctions.FireEvent(this, this.BoxFilesListChanged);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Raises UploadFailed, marks the document unsaved, then maps the status: 401 logs out, 403
        /// separates lock and storage errors from permission errors, 404 reopens the save picker,
        /// and 400 bad_digest reports a corrupted upload.
        /// </summary>
        private void HandleUploadException(BoxException exception, UploadRequestQueueItem queueItem)
        {
            Logging.LogError("HandleUploadException. Status code[{0}], Message[{1}]", exception.StatusCode, exception.Message);
            Logging.LogException(exception);

            CommonFunctions.FireEvent(this, this.UploadFailed);
            CommonFunctions.SetDocumentAsUnsaved();

            switch (exception.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    Logging.LogError("User is not authorized. Logout.");
                    this.loginViewManager.Logout();
                    this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorSavingFileLogin");
                    break;
                case HttpStatusCode.Forbidden:
                    // The lock state is refreshed synchronously first so the prompt shows the
                    // current lock holder.
                    if (exception.Message.Contains("access_denied_item_locked"))
                    {
                        this.FileLockUnlockManager.RefreshLockInformationSync();
                        this.HandleFileLockedBySomeoneElse(queueItem);
                        break;
                    }

                    if (exception.Message.Contains("storage_limit_exceeded"))
                    {
                        this.messageService.ShowDialog(MessageBoxButtons.OK, "SaveFileStorageExceeded");
                        break;
                    }

                    this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorSavingFilePermission", queueItem.UploadRequest.FileName);
                    break;
                case HttpStatusCode.NotFound:
                    var messageKey = "ErrorSavingNotFound";
                    var messageParameter = queueItem.UploadRequest.FileName;
                    string destinationFolderId = null;

                    // For a new-file upload the missing item is the folder, so the message names
                    // the folder and the picker reopens at the root; for a new version the picker
                    // gets a null folder id.
                    if (queueItem.UploadRequest.DestinationFolder != null)
                    {
                        messageKey = "ErrorSavingFolderNotFound";
                        messageParameter = queueItem.UploadRequest.DestinationFolder.Name;
                        destinationFolderId = Constants.RootFolderId;
                    }

                    this.messageService.ShowDialog(MessageBoxButtons.OK, messageKey, messageParameter);
                    FilePickerManager.ShowSaveFilePicker(destinationFolderId, queueItem.IsShareRequest, queueItem.IsViewOnBoxRequest);
                    break;
                case HttpStatusCode.BadRequest:
                    // The code is lowercased and trimmed before comparing, so " BAD_DIGEST "
                    // matches as well.
                    if (!string.IsNullOrEmpty(exception.BoxExceptionObject.Code) && exception.BoxExceptionObject.Code.ToLower().Trim() == "bad_digest")
                    {
                        CommonFunctions.SetDocumentAsUnsaved();
                        this.messageService.ShowDialogWithTitle(MessageBoxButtons.OK, "ErrorSavingCorruptedUploadTitle", "ErrorSavingCorruptedUpload", queueItem.UploadRequest.FileName);
                        break;
                    }

                    this.ShowGenericUploadError();
                    break;
                default:
                    // Passes the exception so GetErrorMessageKey can pick the COM-specific message
                    // when the inner exception is a COMException.
                    this.ShowGenericUploadError(exception);
                    break;
            }
        }

        /// <summary>
        /// Shows who holds the lock and offers unlock or save-as. A successful unlock re-queues the
        /// item and drains the queue at once; a failed unlock or any other choice drops the upload.
        /// </summary>
        private void HandleFileLockedBySomeoneElse(UploadRequestQueueItem queueItem)
        {
            var fileLockingUser = this.FileLockUnlockManager.CurrentBoxFileLockedBy;
            var errorSavingLockedFileMessageBox = new ErrorSavingFileLockedMessageBox();
            errorSavingLockedFileMessageBox.ShowDialogWithTitleAndInvoke(
                   "ErrorSavingFileLockedTitle", 
                   "ErrorSavingFileLocked", 
                   fileLockingUser.Name, 
                   fileLockingUser.Login, 
                   CommonFunctions.GetString("ErrorSavingFileLockedUnlockButton"), 
                   CommonFunctions.GetString("ErrorSavingFileLockedSaveAsButton"));

            var userChoice = errorSavingLockedFileMessageBox.UserChoice();

            switch (userChoice)
            {
                case ErrorSavingFileLockedMessageBox.UserChoices.Unlock:
                    if (this.FileLockUnlockManager.UnlockSync())
                    {
                        this.UploadList.Enqueue(queueItem);
                        this.ProcessUploads();
                    }
                    break;

                case ErrorSavingFileLockedMessageBox.UserChoices.SaveAs:
                    FilePickerManager.ShowSaveFilePicker(queueItem.UploadRequest.DestinationFolder?.Id, queueItem.IsShareRequest, queueItem.IsViewOnBoxRequest);
                    break;
            }
        }

        /// <summary>
        /// Clears both queues and the path map on every login and logout, so requests and mappings
        /// from one session do not carry into the next, then reloads from the data store.
        /// </summary>
        private void LoginViewManager_LoginLogout(object sender, EventArgs e)
        {
            this._fileMap.Clear();
            this.DownloadList.Clear();
            this.UploadList.Clear();
            this.ReadLocalRecentInfo();
        }

        /// <summary>
        /// True only when both hashes exist and differ ignoring case; for example "3F2A" vs "3f2a"
        /// gives false, and a null on either side gives false.
        /// </summary>
        private static bool NewVersionExists(BoxFile localFileInfo, BoxFile boxFileInfo)
        {
            return FileHasValidSha(localFileInfo) && FileHasValidSha(boxFileInfo) && 
                !boxFileInfo.Sha1.Equals(localFileInfo.Sha1, StringComparison.OrdinalIgnoreCase);
        }

        private static bool FileHasValidSha(BoxFile file)
        {
            return file?.Sha1 != null;
        }

        /// <summary>
        /// Hashes the saved local file and compares it with the server's SHA-1 ignoring case;
        /// unsaved documents, non-OK responses and any exception, including an unmapped document,
        /// all count as different.
        /// </summary>
        private bool LocalAndCloudDocsAreSame()
        {
            try
            {
                if (!CommonFunctions.IsDocumentSaved())
                {
                    return false;
                }

                var localDocumentSha = CommonFunctions.GetSha1(CommonFunctions.FullDocumentName());
                var response = this.clientService.GetFileInformation(this.CurrentActiveBoxFile().Id);
                return response.StatusCode == HttpStatusCode.OK && response.ResponseObject != null &&
                    localDocumentSha.Equals(response.ResponseObject.Sha1, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Path.GetRandomFileName gives a random folder name, for example
        /// &lt;temp&gt;\k3j2q1ab.xyz\Report.docx, so repeated saves or merges of the same name
        /// never collide; CreateDirectory does nothing if the folder exists.
        /// </summary>
        private string GetTempFilePath(string fileName)
        {
            // the file is put in a unique temp folder to avoid conflicts
            var tempPath = Path.Combine(this.dataStoreService.TempFolderPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);
            return Path.Combine(tempPath, fileName);
        }

        /// <summary>
        /// Runs on a thread-pool thread and reads the active document name there; registration
        /// queues its own pool work, so it runs alongside the open or merge, and only COMExceptions
        /// from the host are caught.
        /// </summary>
        private void OpenFile(DownloadRequestQueueItem downloadRequestQueueItem)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                var userId = this.dataStoreService.CurrentUserId;
                var fileInfo = (BoxFile)downloadRequestQueueItem.Resource;
                var downloadPath = downloadRequestQueueItem.DownloadPath;
                var mergePath = downloadRequestQueueItem.MergePath;
                var threadFullDocumentName = CommonFunctions.FullDocumentName();
                // Merging requires the active document to still be mergePath, ignoring case; if
                // the user has switched documents, the downloaded copy is opened as a separate
                // file instead.
                if (mergePath != null && mergePath.Equals(threadFullDocumentName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Logging.LogDebug("Merge documents");
                        // The active document's path, not the temp download path, is mapped to the
                        // file id, so later saves of the merged document upload new versions.
                        this.RegisterFileAndSaveToRecents(fileInfo.Id, userId, threadFullDocumentName);
                        CommonFunctions.Merge(downloadPath);
                    }
                    catch (COMException err)
                    {
                        Logging.LogException(err);
                        this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorMergeFailed");
                    }
                }
                else
                {
                    try
                    {
                        this.RegisterFileAndSaveToRecents(fileInfo.Id, userId, downloadPath);
                        Logging.LogDebug("Open document {0}", threadFullDocumentName);
                        CommonFunctions.OpenFile(downloadPath);

                    }
                    catch (COMException err)
                    {
                        Logging.LogException(err);
                        this.messageService.ShowDialog(MessageBoxButtons.OK, "ErrorOpeningFileGeneric");
                    }
                }
            });
        }

        /// <summary>
        /// Returns the path the document ended up saved at, which is either a fresh temp path or
        /// the current document path. The first attempt runs with alerts off; after a COMException
        /// it retries with alerts on so the host can show its dialog. A second COMException is
        /// wrapped in a BoxException and rethrown, while other exceptions are logged and the path
        /// is still returned.
        /// </summary>
        private string SaveLocally(string fileName, object saveFileFormat)
        {
            var currentFileFullName = CommonFunctions.FullDocumentName();
            // The temp folder is created here even when the inner overload ends up saving in
            // place.
            var savePath = this.GetTempFilePath(fileName);

            try
            {
                this.IsSaveAsOperation = true;

                CommonFunctions.TurnOffAlerts();

                try
                {
                    this.SaveLocally(fileName, currentFileFullName, ref savePath, saveFileFormat);
                }
                catch (COMException)
                {
                    //Dialog box needs to display to choose keep changes minute later
                    CommonFunctions.TurnOnAlerts();

                    this.SaveLocally(fileName, currentFileFullName, ref savePath, saveFileFormat);
                }
            }
            catch (COMException ex)
            {
                var boxException = new BoxException("Save process failed", ex);
                Logging.LogException(ex);
                throw boxException;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
            finally
            {
                // Alerts are turned back on in every case, including after the rethrow.
                this.IsSaveAsOperation = false;
                CommonFunctions.TurnOnAlerts();
            }

            return savePath;
        }

        /// <summary>
        /// Standard save process
        /// no turn off alerts
        /// no message dialog
        /// </summary>
        private void SaveLocally(string fileName, string filePath, ref string savePath, object saveFileFormat)
        {
            // Three cases: a document outside the download and temp folders is saved as a copy to
            // savePath; one inside them but named differently (case-sensitive) is also copied, for
            // example <download>\42\Report.docx with fileName "report.docx"; otherwise it is saved
            // in place and savePath becomes its own path.
            var downloadFolder = this.dataStoreService.FilesDownloadPath();

            // if the file is not downloaded, save as it
            if (!filePath.StartsWith(downloadFolder, StringComparison.InvariantCultureIgnoreCase) &&
                !filePath.StartsWith(this.dataStoreService.TempFolderPath(), StringComparison.InvariantCultureIgnoreCase))
            {
                CommonFunctions.SaveAs(savePath, saveFileFormat);
                return;
            }

            // if the file was downloaded but the name has changed, save as it.
            if (!Path.GetFileName(filePath).Equals(fileName))
            {
                CommonFunctions.SaveAs(savePath, saveFileFormat);
                return;
            }

            // if the file was downloaded and the name still the same, save it without dialog
            savePath = filePath;
            CommonFunctions.Save();
        }

        /// <summary>
        /// Replaces any earlier mapping for the path, announces the change and persists the entry
        /// to local recents for this user.
        /// </summary>
        private void SaveToFileMapAndLocalRecents(string fullFileName, BoxFile boxFile, string userId)
        {
            if (this._fileMap.ContainsKey(fullFileName))//if this file already uploaded remove it from dictionary to recalculate
            {
                this._fileMap.Remove(fullFileName);
            }

            this._fileMap.Add(fullFileName, boxFile);
            CommonFunctions.FireEvent(this, this.BoxFilesListChanged);
            this.SaveToLocalRecents(fullFileName, boxFile, userId);
        }

        /// <summary>
        /// Runs on a thread-pool thread so the metadata request does not block the caller; fresh
        /// metadata gives the map the server's current hash, and failures are only logged.
        /// </summary>
        private void RegisterFileAndSaveToRecents(string id, string userId, string fullFileName)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Logging.LogDebug("RegisterFileAndSaveToRecents");

                    var fileInfo = this.clientService.GetFileInformation(id).ResponseObject;
                    this.SaveToFileMapAndLocalRecents(fullFileName, fileInfo, userId);

                    Logging.LogDebug("Raise Document changed event");
                    CommonFunctions.FireEvent(this, this.DocumentChanged);
                }
                catch (Exception e)
                {
                    Logging.LogException(e);
                }
            });
        }

        /// <summary>
        /// CreatedAt is set to local time on the BoxFile itself, and that same object is also the
        /// value in _fileMap.
        /// </summary>
        private void SaveToLocalRecents(string fullFilePath, BoxFile boxFile, string userId)
        {
            var localRecent = new LocalRecent
            {
                FullPath = fullFilePath,
                Recent = new Recent
                {
                    Item = boxFile
                }
            };

            localRecent.Recent.Item.CreatedAt = DateTime.Now;

            this.dataStoreService.AddAndSaveRecent(localRecent, userId);
        }

        private static bool SwitchToOpenFile(string fullFileName)
        {
            return false;
        }

        /// <summary>
        /// A request without a destination file creates a new cloud file; this only tags the upload
        /// metrics.
        /// </summary>
        private bool IsNewUpload(UploadRequest uploadRequest)
        {
            return uploadRequest.DestinationFile == null;
        }

        /// <summary>
        /// Tries an exclusive read-write open; an IOException such as a sharing violation means
        /// locked, a missing file means not locked, and other exceptions such as
        /// UnauthorizedAccessException propagate. Virtual so subclasses can replace the check.
        /// </summary>
        protected virtual bool IsFileLocked(string fullFileName)
        {
            var info = new FileInfo(fullFileName);

            if (info.Exists)
            {
                FileStream stream = null;

                try
                {
                    // FileShare.None fails if any other process, including the host editor, holds
                    // the file open.
                    stream = info.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    //the file is unavailable because it is:
                    //still being written to
                    //or being processed by another thread
                    //or does not exist (has already been processed)
                    return true;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }

            //file is not locked
            return false;
        }
        #endregion

        #region Services

        /// <summary>
        /// Resolved through the service locator on every access rather than cached.
        /// </summary>
        private static IFilePickerViewManager FilePickerManager => ServiceLocator.Instance.GetService<IFilePickerViewManager>();

        private static IShareViewManager ShareViewManager => ServiceLocator.Instance.GetService<IShareViewManager>();

        /// <summary>
        /// Looked up again on each access; ProcessUploadFile reads lock state from it before
        /// uploading, and HandleFileLockedBySomeoneElse uses it to name the lock holder and to
        /// unlock.
        /// </summary>
        public IFileLockUnlockManager FileLockUnlockManager => ServiceLocator.Instance.GetService<IFileLockUnlockManager>();

        #endregion   
    }
}
