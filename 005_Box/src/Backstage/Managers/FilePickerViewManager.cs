/*
 * Drives a file and folder picker through a back stack of views, where each entry holds either a
 * folder and its children or a search keyword and its results, and the last entry is the one on
 * screen. LoadFolder and Search fetch data, push an entry and raise FolderFetchCompleted so
 * listeners redraw. Refresh pops the top entry and fetches it again, while BackTrack pops it
 * without fetching. Delete, rename and create-folder go through the client service and then
 * Refresh, and Unauthorized errors log the user out through the LoginViewManager found in the
 * ServiceLocator. The Show* methods clear the stack, start a load and then block in a modal form.
 */
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using Box.OutLook_AddIn.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Box.Backstage.Managers
{
    public class FilePickerViewManager : IFilePickerViewManager
    {
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService dialog;
        /// <summary>
        /// Per-key sort direction flags. Each starts true, so the first sort by a key is ascending,
        /// and each sort flips its flag so the next call reverses the order.
        /// </summary>
        private bool _dateAsc = true;
        private bool _nameAsc = true;
        private bool _ownerAsc = true;

        /// <summary>
        /// Navigation history; the last element is the current view. CurrentViewState, sorting,
        /// Refresh and BackTrack all act on that last element.
        /// </summary>
        public List<IBackStackItem> BackStack { get; private set; }

        public event EventHandler FolderFetchCompleted;

        public event EventHandler<UserActionEventArgs> UserAction;

        public FilePickerViewManager(IDataStoreService dataStoreService, IBoxClientService clientService, IMessageService messageService)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
            dialog = messageService;
            BackStack = new List<IBackStackItem>();
        }

        /// <summary>
        /// Looked up in the ServiceLocator on every access and used only to log out after
        /// Unauthorized errors.
        /// </summary>
        private ILoginViewManager LoginViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }

        /// <summary>
        /// Folder the pickers open on. An unset or empty setting falls back to the root folder id,
        /// and setting the value saves the settings for the current user straight away.
        /// </summary>
        public string LastViewedFolderId
        {
            get
            {
                string result = dataStoreService.Settings.CustomFolderLocation;
                if (string.IsNullOrEmpty(result))
                {
                    result = Constants.RootFolderId;
                }
                return result;
            }
            set
            {
                dataStoreService.Settings.CustomFolderLocation = value;
                dataStoreService.SaveCurrentSettings(dataStoreService.CurrentUserId);
            }
        }

        /// <summary>
        /// Returns the top of the back stack, or null when the stack is empty.
        /// </summary>
        public IBackStackItem LastBackStackItem()
        {
            if (BackStack.Count > 0)
            {
                return BackStack[BackStack.Count - 1];
            }

            return null;
        }

        /// <summary>
        /// Derives the view from the top entry: an empty stack is Launch, an entry without a Parent
        /// (as Search pushes) is SearchResults, and anything else is FolderView.
        /// </summary>
        public ViewState CurrentViewState()
        {
            if (BackStack.Count == 0)
            {
                return ViewState.Launch;
            }

            if (LastBackStackItem().Parent == null)
            {
                return ViewState.SearchResults;
            }

            return ViewState.FolderView;
        }

        /// <summary>
        /// Each sort reorders the top entry's children, flips its direction flag and raises
        /// FolderFetchCompleted with no args so the list redraws.
        /// </summary>
        public void SortByDate()
        {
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
            SortItems(item => item.Size.Value, _ownerAsc);
            _ownerAsc = !_ownerAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        public void SortByName()
        {
            SortItems(item => item.Name, _nameAsc);
            _nameAsc = !_nameAsc;
            CommonFunctions.FireEvent(this, FolderFetchCompleted);
        }

        /// <summary>
        /// Sorts folders and files separately and then joins them, with files first when ascending
        /// and folders first when descending. Example: children [folder B, file z, file a, folder
        /// A] sorted by name ascending give [a, z, A, B], and descending give [B, A, z, a].
        /// Children whose Type is neither Folder nor File are left out of the new list. In the
        /// Launch state there is no entry, so the method returns without doing anything.
        /// </summary>
        private void SortItems(Func<BoxResource, Object> keySelector, bool ascending)
        {
            if (CurrentViewState() == ViewState.Launch)
            {
                return;
            }

            var folderItems = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.Folder).ToList();
            var fileItems = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.File).ToList();

            if (ascending)
            {
                fileItems = fileItems.OrderBy(keySelector).ToList();
                folderItems = folderItems.OrderBy(keySelector).ToList();
                fileItems.AddRange(folderItems);

                LastBackStackItem().ChildResources = fileItems;
            }
            else
            {
                fileItems = fileItems.OrderByDescending(keySelector).ToList();
                folderItems = folderItems.OrderByDescending(keySelector).ToList();

                folderItems.AddRange(fileItems);

                LastBackStackItem().ChildResources = folderItems;
            }
        }

        /// <summary>
        /// Reloads the view only when the service reports a successful delete; a false result
        /// leaves the list as it is. Unauthorized logs the user out before the message is shown.
        /// Other Box errors show a message and raise FolderFetchCompleted so listeners redraw the
        /// existing items. Non-Box exceptions are only logged.
        /// </summary>
        public void DeleteItem(BoxResource resource)
        {
            try
            {
                if (clientService.Delete(resource).ResponseObject)
                {
                    Refresh();
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeletingLogin", resource.Name, null, null);
                }
                else if (ex.StatusCode == HttpStatusCode.Forbidden)
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeletingPermissions", resource.Name, null, null);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
                else
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorDeleting", resource.Name, null, null);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        public void RenameItem(BoxResource resource, string newName)
        {
            // NoContent marks that no request ran. A rejected file name, or a resource that is
            // neither a file nor a folder, keeps this value and reaches the logging branch below.
            HttpStatusCode statusCode = HttpStatusCode.NoContent;

            try
            {
                if (resource is BoxFile)
                {
                    // File names must keep an extension. A rejected name shows an error and
                    // reloads the current view from the server.
                    if (!IsFileNameAllowed(newName))
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name, null, null);
                        this.Refresh();
                    }
                    else
                    {
                        statusCode = clientService.RenameFile(resource as BoxFile, newName).StatusCode;
                    }
                }
                else if (resource is BoxFolder)
                {
                    statusCode = clientService.RenameFolder(resource as BoxFolder, newName).StatusCode;
                }

                // Only OK counts as success. Refresh(true) makes the later redraw event carry
                // RenameNewFolderEventArgs.
                if (statusCode == HttpStatusCode.OK)
                {
                    Refresh(true);
                }
                else
                {
                    Logging.Log(string.Format("Remane failed Returned code: {0}", statusCode), Logging.LogLevel.Error);
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name, null, null);
                }
                else if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenamingConflict", newName, null, null);
                    Refresh();
                }
                else
                {
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorRenaming", resource.Name, null, null);
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Accepts a name only if it has an extension and is more than the extension alone.
        /// Example: "report.pdf" gives ".pdf" and passes, "report" gives "" and fails, and ".pdf"
        /// gives ".pdf", which equals the name, so it fails.
        /// </summary>
        private bool IsFileNameAllowed(string name)
        {

            string extension = Path.GetExtension(name);

            return extension != "" && name != extension;

        }

        /// <summary>
        /// Works only in FolderView, because the folder is created under the top entry's Parent; in
        /// Launch or SearchResults the call does nothing. Success is Created, after which the view
        /// reloads with the rename/new-folder flag set.
        /// </summary>
        public void CreateNewFolder(string name)
        {
            if (CurrentViewState() == ViewState.FolderView)
            {
                try
                {
                    IBoxResponse<BoxFolder> response = clientService.CreateFolder(LastBackStackItem().Parent, name);
                    if (response.StatusCode == HttpStatusCode.Created)
                    {
                        Refresh(true);
                    }
                    else
                    {
                        Logging.Log(string.Format("CreateNewFolder failed Returned code: {0}", response.StatusCode), Logging.LogLevel.Error);
                    }
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        LoginViewManager.Logout();
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolderLogin", null, null, null);
                    }
                    else if (ex.StatusCode == HttpStatusCode.Conflict)
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolderConflict", null, null, null);
                        CommonFunctions.FireEvent(this, FolderFetchCompleted);
                    }
                    else
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorCreatingFolder", null, null, null);
                        CommonFunctions.FireEvent(this, FolderFetchCompleted);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
        }


        /// <summary>
        /// Shows the dialog at most once per shared flag: the first call sets skip to true, and
        /// later calls with the same flag do nothing.
        /// </summary>
        private void ShowFetchingFailedError(string errorId, ref bool skip)
        {
            if (!skip)
            {
                skip = true;
                dialog.ShowDialog(MessageBoxButtons.OK, errorId, null, null);
            }
        }

        /// <summary>
        /// Starts two requests at once, one for the items and one for the folder information, and
        /// both fill one shared BackStackItem. Their continuations run on the calling thread's
        /// synchronization context, so this must be called from a thread that has one, and
        /// BackStack is changed only there. Each continuation calls FolderFetchComplete, which
        /// pushes the item only once both Parent and ChildResources are set, so whichever request
        /// finishes second pushes it. If either request fails, the item is never pushed.
        /// </summary>
        public void LoadFolder(string folderId, bool isRenameOrNewFolder = false)
        {
            // Captured by both continuations, so the two failure paths share one flag and the
            // error dialog appears at most once per load.
            bool errorShown = false;
            BackStackItem item = new BackStackItem
            {
                Parent = null,
                ChildResources = null
            };

            clientService.GetFolderItemsAsync(folderId, Constants.FolderFieldsWithSharedLink).ContinueWith(
                task =>
                {
                    // A faulted task, a non-OK status or a missing entries list all count as
                    // failure.
                    if (task.Exception == null && task.Result != null && task.Result.StatusCode == HttpStatusCode.OK && task.Result.ResponseObject != null && task.Result.ResponseObject.entries != null)
                    {
                        item.ChildResources = task.Result.ResponseObject.entries;
                        FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                    }
                    else
                    {
                        // Task failures arrive wrapped in an AggregateException. Its inner
                        // exception is passed on only when it is a BoxException; otherwise null
                        // selects the generic error.
                        HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref errorShown);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());

            clientService.GetFolderInformationAsync(folderId).ContinueWith(
                task =>
                {
                    if (task.Exception == null && task.Result != null && task.Result.StatusCode == HttpStatusCode.OK && task.Result.ResponseObject != null)
                    {
                        item.Parent = task.Result.ResponseObject;
                        FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                    }
                    else
                    {
                        HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref errorShown);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Chooses the reaction from the status. Unauthorized logs the user out and shows the login
        /// error. NotFound reloads the root folder and resets the saved starting folder to root if
        /// that was the missing folder. Other statuses, and a null exception, show the generic
        /// error and raise FolderFetchCompleted so listeners redraw without new data.
        /// </summary>
        private void HandleFetchFolderError(BoxException innerException, string folderId, ref bool skipErrorDialog)
        {
            if (innerException != null)
            {
                Logging.LogException(innerException, Logging.GetModuleAndMethodName());
                if (innerException.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                    ShowFetchingFailedError("ErrorFetchingFilesLogin", ref skipErrorDialog);
                    CommonFunctions.FireEvent(this, FolderFetchCompleted);
                }
                if (innerException.StatusCode == HttpStatusCode.NotFound)
                {
                    ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                    // No FolderFetchCompleted is raised here; the root load raises it once it
                    // succeeds.
                    LoadFolder(Constants.RootFolderId, false);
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

        /// <summary>
        /// The request runs on a pool thread; the change to BackStack is made on the calling (UI)
        /// thread, where every other change to it is made. Handlers of FolderFetchCompleted get
        /// SearchEventArgs on the pool thread and must marshal to the UI themselves.
        /// </summary>
        public void Search(String keyword, bool focusOnfirstElement = false)
        {
            // Captured on the calling thread; the BackStack change below runs through this
            // context, so Search must be called from a thread that has one.
            var uiContext = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ => 
            {
                try
                {
                    IBoxResponse<BoxCollection<BoxResource>> response = clientService.Search(keyword, null, null, Constants.SearchFieldsWithSharedLink);
                    if (response.StatusCode == HttpStatusCode.OK && response.ResponseObject != null && response.ResponseObject.entries != null)
                    {
                        // Send blocks until the context has run the change, so the new entry is on
                        // the stack before FolderFetchCompleted is raised below.
                        uiContext.Send(state =>
                        {
                            // A new search replaces a search already on top instead of stacking on
                            // it. Example: [root, search "a"] followed by Search("b") gives [root,
                            // search "b"].
                            if (CurrentViewState() == ViewState.SearchResults)
                            {
                                BackStack.RemoveAt(BackStack.Count - 1);
                            }
                            BackStack.Add(new BackStackItem
                            {
                                ChildResources = response.ResponseObject.entries,
                                SearchKeyword = keyword,
                            });
                        }, null);

                        FolderFetchCompleted?.Invoke(this, new SearchEventArgs { Keyword = keyword, FocusOnFirstElement = focusOnfirstElement });
                    }
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        LoginViewManager.Logout();
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorFetchingFilesLogin", null, null);
                    }
                    else
                    {
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorFetchingFiles", null, null);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            });
        }

        /// <summary>
        /// Leaving a search pops it and shows the entry beneath; outside a search the call only
        /// redraws.
        /// </summary>
        public void RemoveSearch()
        {
            if (CurrentViewState() == ViewState.SearchResults)
            {
                BackTrack();
            }
            else
            {
                CommonFunctions.FireEvent(this, FolderFetchCompleted);
            }
        }

        /// <summary>
        /// Never pops the last entry: with one entry left the call does nothing and raises no
        /// event.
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
        /// Pops the top entry and fetches the same view again, which pushes a fresh entry when the
        /// data arrives. A search entry is re-run by its keyword and a folder entry is reloaded by
        /// its Parent id. The rename/new-folder flag reaches only folder reloads. With an empty
        /// stack the root folder is loaded.
        /// </summary>
        public void Refresh(bool isRenameOrNewFolder = false)
        {
            if (BackStack.Count > 0)
            {
                IBackStackItem lastItem = LastBackStackItem();
                BackStack.RemoveAt(BackStack.Count - 1);
                if (lastItem.Parent == null)
                {
                    Search(lastItem.SearchKeyword);
                }
                else
                {
                    LoadFolder(lastItem.Parent.Id, isRenameOrNewFolder);
                }
            }
            else
            {
                LoadFolder(Constants.RootFolderId);
            }
        }

        /// <summary>
        /// Starts from an empty stack, begins loading the saved folder and then blocks in the modal
        /// form. The load's continuations reach this thread through the dialog's message loop.
        /// Returns the form's selected folder on OK, or null otherwise.
        /// </summary>
        public BoxFolder ShowFolderPicker(int attachmentCount)
        {
            BackStack.Clear();

            FolderPickerForm form = new FolderPickerForm(attachmentCount);
            LoadFolder(LastViewedFolderId);

            if (form.ShowDialog() == DialogResult.OK)
            {
                return form.DefaultSelectedFolder;
            }

            return null;
        }

        /// <summary>
        /// Opens on folderId when one is given, otherwise on the saved folder. On OK the chosen
        /// folder is the Parent of the top entry, so it reflects where the user navigated rather
        /// than the starting folder.
        /// </summary>
        public IFolderPickerWithAccessResult ShowFolderPickerWithAccess(string folderId = null)
        {
            BackStack.Clear();
            FolderPickerWithAccessForm form = new FolderPickerWithAccessForm();
            LoadFolder(string.IsNullOrEmpty(folderId) ? LastViewedFolderId : folderId);

            if (form.ShowDialog() == DialogResult.OK)
            {
                FolderPickerWithAccessResult result = form.Result();
                result.SelectedFolder = LastBackStackItem().Parent;
                return result;
            }

            return null;
        }

        public IAddFromBoxPickerResult AddFromBoxPickerResult { get; set; }

        /// <summary>
        /// The form is given this manager. On OK the method returns AddFromBoxPickerResult as it
        /// stands when the dialog closes, and otherwise returns null.
        /// </summary>
        public IAddFromBoxPickerResult ShowAddFromBoxPicker()
        {
            BackStack.Clear();
            AttachFromBoxFilePickerForm form = new AttachFromBoxFilePickerForm(this);
            LoadFolder(LastViewedFolderId);
            if (form.ShowDialog() == DialogResult.OK)
            {
                return AddFromBoxPickerResult;
            }

            return null;
        }

        public void ShowOpenFilePicker(String folderId = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            
        }

        public void ShowSaveFilePicker(String folderId = null, bool isShareRequest = false, bool isViewRequest = false)
        {
        }

        /// <summary>
        /// Called by both LoadFolder continuations and acts only once both halves are filled. When
        /// a search is on top and the root folder arrives, the root goes under it at index 0 and
        /// the search stays visible; otherwise the folder becomes the new top. The event args are
        /// RenameNewFolderEventArgs after a rename or folder creation, and null otherwise.
        /// </summary>
        private void FolderFetchComplete(BackStackItem item, string id, bool isRenameOrNewFolder = false)
        {
            if (item.Parent != null && item.ChildResources != null)
            {
                if (CurrentViewState() == ViewState.SearchResults && id == Constants.RootFolderId)
                {
                    BackStack.Insert(0, item);
                }
                else
                {
                    BackStack.Add(item);
                }

                FolderFetchCompleted?.Invoke(this, isRenameOrNewFolder ? new RenameNewFolderEventArgs() : null);
            }
        }

        private void OnUserAction(UserActionEventArgs e)
        {
            UserAction?.Invoke(this, e);
        }
    }


}
