/*
 * Drives a Box file picker through a stack of views. Each view is either a folder's listing or a
 * search result, and the last one is on screen. Views are fetched from the client service, and
 * changes are announced through FolderFetchCompleted so the picker forms can redraw. A folder load
 * sends two asynchronous requests whose results meet in one shared BackStackItem, which is pushed
 * once both have arrived. Delete, rename and new-folder actions call the service and then Refresh,
 * which pops the top view and fetches it again. Unauthorized responses log the user out, and other
 * failures show a keyed message dialog.
 */
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Box.Backstage.Managers
{
    public class FilePickerViewManager : IFilePickerViewManager
    {
        #region Private members
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService dialog;
        #endregion

        #region Public members

        /// <summary>
        /// Navigation history with the visible view last. A search view has a null Parent and a
        /// folder view has one; CurrentViewState relies on this to tell them apart.
        /// </summary>
        public List<IBackStackItem> BackStack { get; private set; }

        /// <summary>
        /// The getter falls back to the root id when the stored setting is null or empty, so it
        /// never returns an empty string. The setter writes the settings for the current user at
        /// once, so the choice persists between picker sessions.
        /// </summary>
        public string LastViewedFolderId
        {
            get
            {
                var lastViewedFolderId = dataStoreService.Settings.CustomFolderLocation;
                if (string.IsNullOrEmpty(lastViewedFolderId))
                    return Constants.RootFolderId;
                return lastViewedFolderId;
            }
            set
            {
                dataStoreService.Settings.CustomFolderLocation = value;
                dataStoreService.SaveCurrentSettings(dataStoreService.CurrentUserId);
            }
        }
        #endregion

        #region constructor

        public FilePickerViewManager(IDataStoreService dataStoreService, IBoxClientService clientService, IMessageService messageService)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
            this.dialog = messageService;
            BackStack = new List<IBackStackItem>();

        }
        #endregion

        /// <summary>
        /// Resolved through the service locator on every access instead of being injected in the
        /// constructor.
        /// </summary>
        private ILoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<ILoginViewManager>(); }
        }

        /// <summary>
        /// Returns null on an empty stack, so callers that dereference it first check the view
        /// state or the count.
        /// </summary>
        public IBackStackItem LastBackStackItem()
        {
            return (BackStack.Count > 0) ? BackStack[BackStack.Count - 1] : null;
        }

        /// <summary>
        /// Maps the stack to a state: an empty stack gives Search, a top item without Parent (a
        /// search result) gives DefaultGetFile, and a folder view gives DefaultGetFolder.
        /// </summary>
        public ViewState CurrentViewState()
        {
            if (BackStack.Count == 0)
                return ViewState.Search;
            else if (LastBackStackItem().Parent == null)
                return ViewState.DefaultGetFile;
            else
                return ViewState.DefaultGetFolder;
        }

        /// <summary>
        /// One direction flag per sort key. Each starts true, so the first sort by a key is
        /// ascending, and each call flips it so that the next sort by the same key reverses. The
        /// flags survive navigation to other folders.
        /// </summary>
        private bool _dateAsc = true;
        private bool _nameAsc = true;
        private bool _ownerAsc = true;
        private bool _sizeAsc = true;

        public void SortByDate()
        {
            // The flag is read before it is flipped, so it holds the direction just applied. For
            // example: a first call sorts ascending and leaves _dateAsc false, and a second call
            // sorts descending.
            SortItems(item => item.ModifiedAt, _dateAsc);
            _dateAsc = !_dateAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        public void SortByOwner()
        {
            SortItems(item => item.OwnedBy.Login, _ownerAsc);
            _ownerAsc = !_ownerAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        public void SortBySize()
        {
            SortItems(item => item.Size.Value, _sizeAsc);
            _sizeAsc = !_sizeAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        public void SortByName()
        {
            SortItems(item => item.Name, _nameAsc);
            _nameAsc = !_nameAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        /// <summary>
        /// Sorts folders and files separately and then joins them. Ascending puts folders first and
        /// descending puts files first. Example: folders [B, A] and files [d, c] by name give A, B,
        /// c, d ascending and d, c, B, A descending. Nothing happens on an empty stack. A search
        /// result on top is sorted the same way.
        /// </summary>
        private void SortItems(Func<BoxResource, object> keySelector, bool ascending)
        {
            if (CurrentViewState() != ViewState.Search)
            {
                // Resources whose type is neither File nor Folder are dropped from the reordered
                // list.
                var files = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.File).ToList();
                var folders = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.Folder).ToList();
                if (ascending)
                {
                    folders = folders.OrderBy(keySelector).ToList();
                    files = files.OrderBy(keySelector).ToList();
                    folders.AddRange(files);
                    LastBackStackItem().ChildResources = folders;
                    return;
                }
                folders = folders.OrderByDescending(keySelector).ToList();
                files = files.OrderByDescending(keySelector).ToList();
                files.AddRange(folders);
                LastBackStackItem().ChildResources = files;
            }
        }
        public void DeleteItem(BoxResource resource)
        {
            try
            {
                // A false response object leaves the view untouched and shows no message.
                if (clientService.Delete(resource).ResponseObject)
                {
                    Refresh(false);
                }
            }
            catch (BoxException exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
                // Unauthorized logs the user out before the message is shown. Unlike the other
                // branches, it does not raise FolderFetchCompleted.
                if (exc.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    this.LoginViewManager.Logout();
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeletingLogin", resource.Name);
                }
                else if (exc.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeletingPermissions", resource.Name);
                    // Raising the event lets the form redraw the unchanged listing after the
                    // dialog closes.
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
                else
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeleting", resource.Name);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
            }
            catch (Exception exc)
            {
                // Other failures are only logged, and the user sees nothing.
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Renames a file or a folder and reloads the current view. Refresh(true) makes the event
        /// carry RenameNewFolderEventArgs so the form can react to the changed entry.
        /// </summary>
        public void RenameItem(BoxResource resource, string newName)
        {
            // NoContent marks "no rename request was sent". It stays NoContent for a rejected file
            // name or a resource that is neither file nor folder, and then falls through to the
            // warning log below.
            System.Net.HttpStatusCode code = System.Net.HttpStatusCode.NoContent;
            try
            {
                if (resource is BoxFile)
                {
                    // File names are checked before the request; folder names are sent unchecked.
                    if (IsFileNameAllowed(newName) == false)
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name);
                        // Reloading restores the old name in the list after the edit is refused.
                        Refresh(false);
                    }
                    else
                    {
                        code = clientService.RenameFile(resource as BoxFile, newName).StatusCode;
                    }
                }
                else if (resource is BoxFolder)
                {
                    code = clientService.RenameFolder(resource as BoxFolder, newName).StatusCode;
                }
                if (code == System.Net.HttpStatusCode.OK)
                {
                    Refresh(true);
                }
                else
                {
                    Logging.Log(string.Format("Remane failed Returned code: {0}", code), Logging.LogLevel.Warn);
                }
            }
            catch (BoxException exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
                if (exc.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    this.LoginViewManager.Logout();
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name);
                }
                else if (exc.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // Conflict means the target name is already taken, so the message is formatted
                    // with the new name instead of the old one.
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenamingConflict", newName);
                    Refresh(false);
                }
                else
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name);
                    Refresh(false);
                }
            }
            catch (Exception exc)
            {
                Logging.LogException(exc, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Requires a non-empty extension and something before it. "report.docx" passes, "report"
        /// fails because the extension is empty, and ".docx" fails because the whole name is the
        /// extension.
        /// </summary>
        private bool IsFileNameAllowed(string name)
        {
            string ext = System.IO.Path.GetExtension(name);
            return ext != "" && name != ext;
        }

        /// <summary>
        /// Only acts when a folder view is on top. On an empty stack or a search result, the call
        /// does nothing.
        /// </summary>
        public void CreateNewFolder(string name)
        {
            if (CurrentViewState() == ViewState.DefaultGetFolder)
            {
                try
                {
                    // The new folder is created inside the folder shown on top of the stack.
                    var response = clientService.CreateFolder((LastBackStackItem().Parent), name);
                    if (response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        Refresh(true);
                    }
                    else
                    {
                        Logging.Log(string.Format("CreateNewFolder failed Returned code: {0}", response.StatusCode), Logging.LogLevel.Warn);
                    }
                }
                catch (BoxException exc)
                {
                    Logging.LogException(exc, Logging.GetModuleAndMethodName());
                    if (exc.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        this.LoginViewManager.Logout();
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolderLogin");
                    }
                    else if (exc.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolderConflict");
                        CommonFunctions.FireEvent(this, FolderFetchCompleted);
                    }
                    else
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolder");
                        CommonFunctions.FireEvent(this, FolderFetchCompleted);
                    }
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, Logging.GetModuleAndMethodName());
                }
            }
        }

        /// <summary>
        /// The flag is shared by both continuations of one LoadFolder call, so at most one
        /// fetch-error dialog appears even when both requests fail.
        /// </summary>
        private void ShowFetchingFailedError(string errorId, ref bool skip)
        {
            if (!skip)
            {
                skip = true;
                dialog.ShowDialog(MessageBoxButtons.OK, errorId);
            }
        }

        /// <summary>
        /// Must be called on a thread with a synchronization context, because both continuations
        /// are scheduled on it. Those continuations then run one at a time on that thread, which
        /// lets them share item and the error flag without locking.
        /// </summary>
        public void LoadFolder(string folderId, bool isRenameOrNewFolder = false)
        {
            // Captured by both lambdas, so passing it by ref updates the one variable they both
            // see.
            var skipErrorDialog = false;

            // Filled in by whichever request finishes first. It is pushed by the second, because
            // FolderFetchComplete ignores it until both Parent and ChildResources are set.
            var item = new BackStackItem() { Parent = null, ChildResources = null };


            clientService.GetFolderItemsAsync(folderId, Constants.FolderFields).ContinueWith(task =>
            {
                // All of these conditions must hold. A non-OK status or a missing entries list is
                // treated like a failure.
                if (task.Exception == null && task.Result != null && task.Result.StatusCode == System.Net.HttpStatusCode.OK && task.Result.ResponseObject != null && task.Result.ResponseObject.entries != null)
                {
                    item.ChildResources = task.Result.ResponseObject.entries;
                    FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                }
                else
                {
                    // For a faulted task, InnerException is the first wrapped exception. If that
                    // is not a BoxException, null is passed and the generic error path runs.
                    HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref skipErrorDialog);
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

            // Supplies the folder itself. It becomes Parent, which also marks the item as a folder
            // view.
            clientService.GetFolderInformationAsync(folderId).ContinueWith(task =>
            {
                if (task.Exception == null && task.Result != null && task.Result.StatusCode == System.Net.HttpStatusCode.OK && task.Result.ResponseObject != null)
                {
                    item.Parent = task.Result.ResponseObject;
                    FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                }
                else
                {
                    HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref skipErrorDialog);
                }

            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A null exception means the request completed without an exception but the result was
        /// unusable, or that the failure was not a BoxException.
        /// </summary>
        private void HandleFetchFolderError(BoxException innerException, string folderId, ref bool skipErrorDialog)
        {
            if (innerException != null)
            {
                Logging.LogException(innerException, Logging.GetModuleAndMethodName());
                if (innerException.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    this.LoginViewManager.Logout();
                    ShowFetchingFailedError("ErrorFetchingFilesLogin", ref skipErrorDialog);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }

                if (innerException.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                    // Falls back to the root folder. The saved location is cleared only when it
                    // pointed at the missing folder, so the next picker does not open on it again.
                    LoadFolder(Constants.RootFolderId);
                    if (LastViewedFolderId.Equals(folderId))
                    {
                        LastViewedFolderId = Constants.RootFolderId;
                    }
                }
                else
                {
                    ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
            }
            else
            {
                ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                CommonFunctions.FireEvent(this, FolderFetchCompleted);
            }
        }

        public void Search(string keyword, bool focusOnfirstElement = false)
        {
            // The search call blocks, so it runs on a pool thread; the stack is changed on the
            // calling (UI) thread, where every other change to it is made.
            var uiContext = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The search results are requested with the search field set, and without the
                    // two optional filters.
                    var response = clientService.Search(keyword, null, null, Constants.SearchFields);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK && response.ResponseObject != null && response.ResponseObject.entries != null)
                    {
                        // Send blocks until the UI thread has updated the stack, so the event
                        // below is raised after the new item is in place.
                        uiContext.Send(state =>
                        {
                            // A search result already on top is replaced rather than stacked, so
                            // successive searches keep only one search view.
                            if (CurrentViewState() == ViewState.DefaultGetFile)
                                BackStack.RemoveAt(BackStack.Count - 1);
                            BackStack.Add(new BackStackItem() { ChildResources = response.ResponseObject.entries, SearchKeyword = keyword });
                        }, null);
                        // This event is raised on the pool thread, so handlers must marshal to the
                        // UI thread themselves.
                        FolderFetchCompleted?.Invoke(this, new SearchEventArgs { Keyword = keyword, FocusOnFirstElement = focusOnfirstElement });
                    }
                }
                catch (BoxException exc)
                {
                    Logging.LogException(exc, Logging.GetModuleAndMethodName());
                    if (exc.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        this.LoginViewManager.Logout();
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorFetchingFilesLogin");
                    }
                    else
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorFetchingFiles");
                    }
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, Logging.GetModuleAndMethodName());
                }
            });
        }

        /// <summary>
        /// With a search result on top, it is popped through BackTrack. Otherwise only a redraw is
        /// requested.
        /// </summary>
        public void RemoveSearch()
        {
            if (CurrentViewState() == ViewState.DefaultGetFile)
                BackTrack();
            else
                CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        /// <summary>
        /// The bottom item is never popped. With a single item, nothing changes and no event is
        /// raised.
        /// </summary>
        public void BackTrack()
        {
            if (BackStack.Count > 1)
            {
                BackStack.RemoveAt(BackStack.Count - 1);
                CommonFunctions.FireEvent(this, FolderFetchCompleted);
            }
        }

        /// <summary>
        /// Pops the top item first, because the fetch it starts pushes a fresh item. Without the
        /// pop, the view would appear twice.
        /// </summary>
        public void Refresh(bool isRenameOrNewFolder = false)
        {
            if (BackStack.Count > 0)
            {
                var item = LastBackStackItem();
                BackStack.RemoveAt(BackStack.Count - 1);
                // A search view has no Parent, so it is rebuilt by repeating its keyword. A folder
                // view is reloaded by its id.
                if (item.Parent == null)
                {
                    Search(item.SearchKeyword, false);
                }
                else
                {
                    LoadFolder(item.Parent.Id, isRenameOrNewFolder);
                }
            }
            else
            {
                // An empty stack is rebuilt from the root folder.
                LoadFolder(Constants.RootFolderId);
            }
        }

        public BoxFolder ShowFolderPicker(int attachmentCount)
        {
            // This picker variant is not available from this manager and always throws.
            throw new NotSupportedException();
        }

        public IFolderPickerWithAccessResult ShowFolderPickerWithAccess(string folderId = null)
        {
            throw new NotSupportedException();
        }


        public IAddFromBoxPickerResult AddFromBoxPickerResult { get; set; }


        public IAddFromBoxPickerResult ShowAddFromBoxPicker()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opens the modal open-file picker on a freshly cleared stack. The folder load runs while
        /// the dialog is shown, and its continuations run inside the dialog's message loop.
        /// </summary>
        public void ShowOpenFilePicker(string folderId = null)
        {
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            BackStack.Clear();
            var filePickerOpenForm = new FilePickerOpenForm();
            if (string.IsNullOrEmpty(folderId))
            {
                // Because the LastViewedFolderId getter never returns empty, this always resolves
                // to the saved folder or the root.
                folderId = string.IsNullOrEmpty(LastViewedFolderId) ? Constants.RootFolderId : LastViewedFolderId;
            }
            // The elapsed time here covers only the setup before the fetch starts. It is reported
            // with the user action below.
            double preLoadTime = timer.ElapsedMilliseconds;
            LoadFolder(folderId);

            if (filePickerOpenForm.ShowDialog() == DialogResult.OK)
            {
                // Downloads are processed only when the dialog closes with OK.
                FileViewManager.ProcessDownloads(false);
                OnUserAction(new UserActionEventArgs("FilePickerOpenButtonClicked", false, string.Empty, preLoadTime));
            }
        }

        public void ShowSaveFilePicker(string folderId = null, bool isShareRequest = false, bool isViewRequest = false)
        {
            BackStack.Clear();
            // The save form is given the current file name and the share/view flags. Those flags
            // are not otherwise used in this method.
            var filePickerSaveForm = new FilePickerSaveForm(this.FileViewManager.CurrentFileName(), isShareRequest, isViewRequest);
            if (string.IsNullOrEmpty(folderId))
            {
                folderId = string.IsNullOrEmpty(LastViewedFolderId) ? Constants.RootFolderId : LastViewedFolderId;
            }
            LoadFolder(folderId);
            if (filePickerSaveForm.ShowDialog() == DialogResult.OK)
            {
                // Uploads are processed only when the dialog closes with OK.
                FileViewManager.ProcessUploads();
            }
        }
        #region Private methods

        IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }


        /// <summary>
        /// Ignores the item until both folder requests have filled it in. It is then pushed onto
        /// the stack and the event is raised.
        /// </summary>
        private void FolderFetchComplete(BackStackItem item, string id, bool isRenameOrNewFolder = false)
        {
            if (item.Parent != null && item.ChildResources != null)
            {
                // When the root arrives while a search result is on top, the root is put at the
                // bottom so the search stays visible above it.
                if (CurrentViewState() == ViewState.DefaultGetFile && id == Constants.RootFolderId)
                {
                    BackStack.Insert(0, item);
                }
                else
                {
                    BackStack.Add(item);
                }
                // The event arguments are null for a plain load and RenameNewFolderEventArgs after
                // a rename or folder creation.
                FolderFetchCompleted?.Invoke(this, isRenameOrNewFolder ? new RenameNewFolderEventArgs() : null);
            }
        }
        #endregion

        #region Public events

        /// <summary>
        /// Raised after any change to the top view. Handlers may receive null,
        /// RenameNewFolderEventArgs or SearchEventArgs.
        /// </summary>
        public event EventHandler FolderFetchCompleted;
        public event EventHandler<UserActionEventArgs> UserAction;

        void OnUserAction(UserActionEventArgs e)
        {
            UserAction?.Invoke(this, e);
        }

        #endregion
    }

    /// <summary>
    /// A view on the stack. Folder views have Parent and ChildResources. Search views have
    /// SearchKeyword and ChildResources and leave Parent null.
    /// </summary>
    public class BackStackItem : IBackStackItem
    {
        public string SearchKeyword { get; set; }

        public BoxFolder Parent { get; set; }

        public List<BoxResource> ChildResources { get; set; }
    }

    public class RenameNewFolderEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carries the keyword and whether the form should focus the first result after a search.
    /// </summary>
    public class SearchEventArgs : EventArgs
    {
        public string Keyword { get; set; }

        public bool FocusOnFirstElement { get; set; }
    }

    /// <summary>
    /// A download request. The resource and download path are required, and the merge path may be
    /// null.
    /// </summary>
    public class DownloadRequestQueueItem
    {
        public BoxResource Resource { get; set; }
        public string DownloadPath { get; set; }
        public string MergePath { get; set; }


        public DownloadRequestQueueItem(BoxResource resource, string downloadPath, string mergePath)
        {
            this.Resource = resource ?? throw new ArgumentNullException("resource");
            this.DownloadPath = downloadPath ?? throw new ArgumentNullException("downloadPath");
            this.MergePath = mergePath;
        }
    }


    /// <summary>
    /// An upload request with the share and view-on-Box choices made in the save dialog. The
    /// request itself must not be null.
    /// </summary>
    public class UploadRequestQueueItem
    {
        public UploadRequest UploadRequest { get; set; }
        public bool IsShareRequest { get; set; }
        public bool IsViewOnBoxRequest { get; set; }

        public UploadRequestQueueItem(UploadRequest uploadRequest, bool isShareRequest, bool isViewOnBoxRequest)
        {
            this.UploadRequest = uploadRequest ?? throw new ArgumentNullException("uploadRequest");
            this.IsShareRequest = isShareRequest;
            this.IsViewOnBoxRequest = isViewOnBoxRequest;
        }
    }

}
