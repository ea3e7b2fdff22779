/*
 * Serves the Office ribbon and backstage for the add-in. GetCustomUI picks an embedded ribbon XML
 * by Office version. Office then calls the public methods here by name to fetch labels, images,
 * screen tips and visibility, and the click handlers pass each action to a view manager that is
 * looked up from ServiceLocator on every access. Shared state is small: the IRibbonUI handle from
 * Ribbon_Load, two toggles for the expanded sharing and account sections, and a flag and timer for
 * the short copied-to-clipboard confirmation. When that state or a manager's data changes, the
 * code calls CommonFunctions.InvalidateRibbon so Office asks every callback again. Recent-item
 * controls carry their list index after an underscore in the control id, and several handlers
 * raise UserAction with the outcome and the elapsed milliseconds.
 */
using Microsoft.Office.Core;
using System.Text;
using System;
using Box.Backstage.Services;
using System.Timers;
using Box.FileSharing;
using Box.Backstage.Utils;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Box.GlobalLibrary;
using System.Windows.Forms;
using Timer = System.Timers.Timer;

namespace Box.Backstage.Ribbon
{
    /// <summary>
    /// COM visibility lets Office reach this object and call the callbacks named in the ribbon XML
    /// by name, so each of those callbacks must stay public and keep the signature Office uses for
    /// its attribute.
    /// </summary>
    [ComVisible(true)]
    public class BoxRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Image-list key that GetFileIcon falls back to when a recent file has no name, no
        /// extension, or an extension with no matching image.
        /// </summary>
        private const string _defaultIconExtension = "fla";

        /// <summary>
        /// The current ribbon UI
        /// </summary>
        private IRibbonUI _ribbon;

        /// <summary>
        /// Indicats that advanced features are shown.
        /// </summary>
        private bool _showAdvancedSharingFeatures;

        /// <summary>
        /// Indicats that advanced features are shown.
        /// </summary>
        private bool _showAdvancedAccountFeatures;

        /// <summary>
        /// Indicates that clipboard confirmation should be displayed
        /// </summary>
        private bool _showClipboardConfirmation;

        /// <summary>
        /// Timer that hides the clipboard confirmation
        /// </summary>
        private Timer _clipboardTimer;

        /// <summary>
        /// Event when user action occurs
        /// </summary>
        public event EventHandler<UserActionEventArgs> UserAction;

        /// <summary>
        /// Initialise Ribbon
        /// </summary>
        public void Initialize()
        {
            // Handlers are attached here, so calling Initialize more than once adds a second copy
            // of each, and every event then invalidates the ribbon once per copy.
            try
            {
                // A recents refresh, a login and a logout all go through ResetBackstage, which
                // also collapses the advanced sharing and account sections before the redraw.
                RecentsViewManager.RecentsRefreshCompleted += ResetBackstage;
                LoginViewManager.UserLoggedOut += ResetBackstage;
                LoginViewManager.UserLoggedIn += ResetBackstage;
                // These lambdas read _ribbon when the event fires, not when they are subscribed,
                // so they use whatever Ribbon_Load has stored by then.
                ShareViewManager.SharedLinkModified += (s, e) => CommonFunctions.InvalidateRibbon(_ribbon);
                // File transfers, document switches, list changes and lock changes only need a
                // redraw, so these handlers leave the advanced toggles as they are.
                FileViewManager.FileTransferCompleted += (s, e) => CommonFunctions.InvalidateRibbon(_ribbon);
                FileViewManager.DocumentChanged += (s, e) => CommonFunctions.InvalidateRibbon(_ribbon);
                FileViewManager.BoxFilesListChanged += (s,e) => CommonFunctions.InvalidateRibbon(_ribbon);
                FileLockUnlockManager.OnLockStatusChanged += (s, e) => CommonFunctions.InvalidateRibbon(_ribbon);
                // Makes Office query the callbacks again once every handler is in place.
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller sees the failure; handlers attached before the
                // throwing line stay attached.
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Read by VersionLabel. It reports the version of the assembly that contains this class,
        /// in the four-part form Version.ToString gives, for example 1.2.3.4.
        /// </summary>
        private static string AssemblyVersion
        {
            get 
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Get the CustomUI for the ribbon. 
        /// </summary>
        /// <param name="ribbonId"></param>
        /// <returns></returns>
        public string GetCustomUI(string ribbonId)
        {
            // The product name becomes part of the resource path, so each host application needs
            // its own embedded XML.
            string productName = CommonFunctions.AppName();
            string resourceName;
            // Version 14.0 selects the BoxRibbon2010 layout, and 15.0 and 16.0 share BoxRibbon.
            // Any other value is logged and thrown as NotImplementedException, so no markup is
            // returned.
            if (CommonFunctions.AppVersion().Equals("14.0"))
            {
                resourceName = "BoxRibbon2010";
            }
            else if (CommonFunctions.AppVersion().Equals("15.0") || CommonFunctions.AppVersion().Equals("16.0"))
            {
                resourceName = "BoxRibbon";
            }
            else
            {
                NotImplementedException ex = new NotImplementedException(string.Format("Version {0} of office is not supported", CommonFunctions.AppVersion()));
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw ex;

            }
            // Example: with product name Excel and version 16.0 this looks up
            // Box.Excel.AddIn.Ribbon.BoxRibbon.xml, matched without regard to case. When no
            // resource matches, GetResourceText returns null and that null is returned.
            return GetResourceText(string.Format("Box.{0}.AddIn.Ribbon.{1}.xml", productName, resourceName));
        }

        #endregion IRibbonExtensibility Members

        #region Ribbon Callbacks
        /// <summary>
        /// IRibbonUI event handler when the ribbon is loaded.
        /// </summary>
        /// <param name="ribbonUi"></param>
        public void Ribbon_Load(IRibbonUI ribbonUi)
        {
            // Office passes this handle once the markup has loaded. Every InvalidateRibbon call in
            // this class uses it, and it is null until this callback runs.
            _ribbon = ribbonUi;
        }

        /// <summary>
        /// Runs for recents refresh, login and logout events. Errors are written to the console
        /// instead of being rethrown, so a failed redraw does not travel back into the code that
        /// raised the event.
        /// </summary>
        private void ResetBackstage(object sender, EventArgs e)
        {
            try
            {
                _showAdvancedSharingFeatures = false;
                _showAdvancedAccountFeatures = false;
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// A control id carries its list index after the first underscore, so RecentFile_3 gives 3.
        /// Only the second segment is read, so A_2_5 gives 2. If that segment is not a number,
        /// TryParse leaves 0, which points at the first item. An id with no underscore makes the
        /// [1] index throw.
        /// </summary>
        private int GetControlId(IRibbonControl ribbonControl)
        {
            int.TryParse(ribbonControl.Id.Split('_')[1], out int id);
            return id;
        }

        /// <summary>
        /// Builds the breadcrumb used as a screen tip. Each path entry contributes its name, except
        /// the root folder, which is recognised by id and shown as the localised AllFiles string.
        /// The separator is the character with code point 187 with a space on each side. Example:
        /// entries root, Projects, Specs give the AllFiles text, separator, Projects, separator,
        /// Specs. Null path data or an empty entry list gives an empty string.
        /// </summary>
        private static string GetPathCollection(BoxResource resource)
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            if (resource.PathCollection != null && resource.PathCollection.entries != null)
            {
                for (int i = 0; i < resource.PathCollection.entries.Count; i++)
                {
                    BoxFolder item = resource.PathCollection.entries[i];
                    sb.Append(item.Id.Equals(Constants.RootFolderId) ? CommonFunctions.GetString(key: "AllFiles") : item.Name);
                    // The separator goes only between entries and never after the last one, so a
                    // single entry gets none.
                    if (i < resource.PathCollection.entries.Count - 1)
                    {
                        string joinChar = string.Format(" {0} ", char.ConvertFromUtf32(187));

                        sb.Append(joinChar);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called when the backstage view is shown
        /// </summary>
        /// <param name="contextObject"></param>
        public void OnShow(object contextObject)
        {
            // Runs each time the backstage opens. Both expanded sections start collapsed, the
            // shared link and recents are requested again, and the ribbon is invalidated so
            // labels, visibility and screen tips are read again.
            try
            {
                // Refresh the 'Get a shared link', 'Recent files/folders'
                _showAdvancedSharingFeatures = false;
                _showAdvancedAccountFeatures = false;
                ShareViewManager.FetchSharedLink();
                RecentsViewManager.FetchRecents();
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        #region "File open ribbon callbacks"

        /// <summary>
        /// Shared by recent-file and recent-folder controls. An id that contains File
        /// (case-sensitive) checks the file list, and any other id checks the folder list. A
        /// control shows only while its index is below that list's count, so with 2 recent files
        /// indexes 0 and 1 show and index 2 onward stays hidden.
        /// </summary>
        public bool RecentFileFolder_GetVisible(IRibbonControl ribbonControl)
        {
            var id = GetControlId(ribbonControl);
            return ribbonControl.Id.Contains("File")
                ? RecentsViewManager.RecentFiles.Count > id
                : RecentsViewManager.RecentFolders.Count > id;
        }

        /// <summary>
        /// Returns the stored name at the control's index, or an empty label when the index is past
        /// the end or the name is null or empty.
        /// </summary>
        public string RecentFile_GetLabel(IRibbonControl ribbonControl)
        {
            var id = GetControlId(ribbonControl);
            if (RecentsViewManager.RecentFiles.Count > id &&
                !string.IsNullOrEmpty(RecentsViewManager.RecentFiles[id].Name))
            {
                return RecentsViewManager.RecentFiles[id].Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same rule as RecentFile_GetLabel, applied to the folder list.
        /// </summary>
        public string RecentFolder_GetLabel(IRibbonControl ribbonControl)
        {
            var id = GetControlId(ribbonControl);
            if (RecentsViewManager.RecentFolders.Count > id &&
                !string.IsNullOrEmpty(RecentsViewManager.RecentFolders[id].Name))
            {
                return RecentsViewManager.RecentFolders[id].Name;
            }

            return string.Empty;
        }

        /// <summary>
        /// The whole group is hidden when the user is signed out or has no recent files, whatever
        /// the per-item visibility says.
        /// </summary>
        public bool RecentFilesGroup_GetVisible(IRibbonControl ribbonControl)
        {
            return UserIsAuthenticated() && RecentsViewManager.RecentFiles.Count > 0;
        }

        /// <summary>
        /// Folder counterpart of RecentFilesGroup_GetVisible.
        /// </summary>
        public bool RecentFoldersGroup_GetVisible(IRibbonControl ribbonControl)
        {
            return UserIsAuthenticated() && RecentsViewManager.RecentFolders.Count > 0;
        }

        /// <summary>
        /// Opens a recent file by queuing it for download and then processing the queue at once.
        /// isError starts true and is cleared only after both calls return, so any exception is
        /// reported as a failure, with the time measured up to that point.
        /// </summary>
        public void RecentFile_Click(IRibbonControl ribbonControl)
        {
            var sw = Stopwatch.StartNew();
            var isError = true;
            var error = string.Empty;
            try
            {
                var id = GetControlId(ribbonControl);
                // The list index is not checked here; the control is expected to show only while
                // its index is in range. The as cast gives null for an entry that is not a
                // BoxFile.
                FileViewManager.QueueDownload(RecentsViewManager.RecentFiles[id] as BoxFile);
                FileViewManager.ProcessDownloads();
                isError = false;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                error = ex.ToString();
                isError = true;
                throw;
            }
            finally
            {
                // Raised in finally so success and failure are both reported under the same action
                // name, including while the exception is being rethrown.
                OnUserAction(new UserActionEventArgs("FileOpenRecentButtonClicked", isError, error, sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Opens the open-file picker at the recent folder's id. The index comes from the control
        /// id and is not checked against the list count.
        /// </summary>
        public void OpenRecentFolder_Click(IRibbonControl ribbonControl)
        {
            try
            {
                var id = GetControlId(ribbonControl);
                FilePickerManager.ShowOpenFilePicker(RecentsViewManager.RecentFolders[id].Id);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Opens the save picker at the recent folder's id with both flag arguments false, unlike
        /// SaveToBox_Click, which uses the overload without arguments.
        /// </summary>
        public void SaveRecentFolder_Click(IRibbonControl ribbonControl)
        {
            try
            {
                var id = GetControlId(ribbonControl);
                FilePickerManager.ShowSaveFilePicker(RecentsViewManager.RecentFolders[id].Id, false, false);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Screen tip for recent files only: the item's folder path from GetPathCollection, or
        /// empty when the index is out of range.
        /// </summary>
        public string GetFilesScreenTip(IRibbonControl ribbonControl)
        {
            var id = GetControlId(ribbonControl);

            return RecentsViewManager.RecentFiles.Count > id ? GetPathCollection(RecentsViewManager.RecentFiles[id]) : string.Empty;
        }

        /// <summary>
        /// General screen tip. It picks the list the same way RecentFileFolder_GetVisible does, so
        /// it serves both recent files and recent folders.
        /// </summary>
        public string GetScreenTip(IRibbonControl ribbonControl)
        {
            var recents = ribbonControl.Id.Contains("File")
                ? RecentsViewManager.RecentFiles
                : RecentsViewManager.RecentFolders;

            var id = GetControlId(ribbonControl);
            return recents.Count > id ? GetPathCollection(recents[id]) : string.Empty;
        }

        #endregion //"File open ribbon callbacks"

        #region "Open File ribbon callbacks"

        /// <summary>
        /// Open from Box ribbon event handler when the user clicks on the open from Box button
        /// </summary>
        public void OpenFromBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on open from box");
                // Opens the picker at its default location; the recent-folder handlers pass a
                // folder id instead.
                FilePickerManager.ShowOpenFilePicker();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Save to Box ribbon event handler when the user clicks on the save to Box button
        /// </summary>
        public void SaveToBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on Save to box");
                FilePickerManager.ShowSaveFilePicker();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Reports success only after ViewOnBox returns. On failure the report carries the
        /// exception text and is raised before the rethrow. Unlike the try/finally handlers, each
        /// branch raises its own report.
        /// </summary>
        public void ViewOnBox_Click(IRibbonControl ribbonControl)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Logging.LogDebug("User clicked on view on box");
                FileViewManager.ViewOnBox();
                OnUserAction(new UserActionEventArgs("ViewOnBoxRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                OnUserAction(new UserActionEventArgs("ViewOnBoxRibbonButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                throw;
            }
        }

        /// <summary>
        /// Toggles the lock: the current IsFileLocked value decides whether Unlock or Lock is
        /// called. The label, image and tooltip are worked out again the next time the ribbon is
        /// invalidated, for example through the OnLockStatusChanged subscription in Initialize.
        /// </summary>
        public void LockUnlock_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on Lock/Unlock");
                if (FileLockUnlockManager.IsFileLocked)
                {
                    FileLockUnlockManager.Unlock();
                }
                else
                {
                    FileLockUnlockManager.Lock();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Event handler for share from Box button
        /// </summary>
        public void ShareFromBox_Click(IRibbonControl ribbonControl)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Logging.LogDebug("User clicked on Share from Box");
                if (!UserIsAuthenticated())
                {
                    LoginViewManager.Login();
                }

                // Checked again because Login may leave the user signed out. In that case the link
                // is not fetched and the form is not shown, but the handler still reports success.
                if (UserIsAuthenticated())
                {
                    ShareViewManager.FetchSharedLink();
                    ShareViewManager.ShowShareForm();
                }
                OnUserAction(new UserActionEventArgs("ShareFromBoxRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                OnUserAction(new UserActionEventArgs("ShareFromBoxRibbonButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                throw;
            }

        }

        /// <summary>
        /// Open controls show only for a signed-in user; LoginGetVisible is the exact inverse.
        /// </summary>
        public bool OpenControls_GetVisible(IRibbonControl ribbonControl)
        {
            return UserIsAuthenticated();
        }

        public bool BoxFileActions_GetVisible(IRibbonControl ribbonControl)
        {
            // Hide the Box file action dropdown if there is no file open
            return !string.IsNullOrEmpty(CommonFunctions.FullDocumentName());
        }


        #endregion // "Open File ribbon callbacks"

        #region "Save ribbon callbacks"
        /// <summary>
        /// Save to Box and View on Box exclude each other while the file view manager resolves:
        /// ActiveDocumentIsBoxFile makes exactly one of them visible, and both are hidden if the
        /// manager resolves to null.
        /// </summary>
        public bool SaveToBox_GetVisible(IRibbonControl ribbonControl)
        {
            return FileViewManager != null && !FileViewManager.ActiveDocumentIsBoxFile;
        }

        public bool ViewOnBox_GetVisible(IRibbonControl ribbonControl)
        {
            return FileViewManager != null && FileViewManager.ActiveDocumentIsBoxFile;
        }

        /// <summary>
        /// Saves in place when the active document already is a Box file, and otherwise opens the
        /// save picker to choose where it goes. Like ShareFromBox_Click, it tries a login first and
        /// checks authentication again, and it reports success even when the user is still signed
        /// out.
        /// </summary>
        public void SaveToBox(IRibbonControl control)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Logging.LogDebug("User clicked on Save to box");
                if (!UserIsAuthenticated())
                {
                    LoginViewManager.Login();
                }

                if (UserIsAuthenticated())
                {
                    if (FileViewManager.ActiveDocumentIsBoxFile)
                    {
                        FileViewManager.Save(false);
                    }
                    else
                    {
                        FilePickerManager.ShowSaveFilePicker();
                    }
                }
                OnUserAction(new UserActionEventArgs("SaveToBoxRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                OnUserAction(new UserActionEventArgs("SaveToBoxRibbonButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                throw;
            }
        }

        /// <summary>
        /// Replaces the built-in save command. Office passes cancelDefault by reference, and
        /// setting it true stops Office's own save. It is set true only for Box files, after
        /// FileViewManager.Save(false) has saved them, so local documents keep the normal save.
        /// </summary>
        public void Save(IRibbonControl control, ref bool cancelDefault)
        {
            try
            {
                Logging.LogDebug("User pressed ctrl + s");
                if (FileViewManager.ActiveDocumentIsBoxFile)
                {
                    FileViewManager.Save(false);
                }
                // ActiveDocumentIsBoxFile is read again after the save, so cancelDefault follows
                // its value at that moment.
                cancelDefault = FileViewManager.ActiveDocumentIsBoxFile;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }


        #endregion // "Save ribbon callbacks"

        #region "Login ribbon callbacks"

        /// <summary>
        /// Sign-in controls show whenever UserIsAuthenticated is false, which includes the case
        /// where no login manager resolves.
        /// </summary>
        public bool LoginGetVisible(IRibbonControl control)
        {
            return !UserIsAuthenticated();
        }

        public void OpenSignInClick(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Login");
                LoginViewManager.Login();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }
        #endregion // "Login ribbon callbacks"

        #region "Share ribbon callbacks"
        /// <summary>
        /// Link text for the backstage: the URL, or empty when there is no link or no URL.
        /// CopyToClipBoard also puts this value on the clipboard.
        /// </summary>
        public string GetSharedLink(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            return sharedLink == null || string.IsNullOrEmpty(sharedLink.Url)
                ? string.Empty
                : sharedLink.Url;
        }

        /// <summary>
        /// IsShareLinkAvailable and ShowCreateSharedLink are complementary for a signed-in user:
        /// one shows the existing link and the other the create option. Both are false when the
        /// user is signed out.
        /// </summary>
        public bool IsShareLinkAvailable(IRibbonControl control)
        {
            return UserIsAuthenticated() && ShareViewManager.SharedLink != null;
        }
        
        public bool ShowCreateSharedLink(IRibbonControl control)
        {
            return UserIsAuthenticated() && ShareViewManager.SharedLink == null;
        }

        public void CreateSharedLink(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Generate Shared Link");
                ShareViewManager.GenerateSharedLink();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Event handler for a click of the shared link URL
        /// </summary>
        public void SharedLinkClick(IRibbonControl control)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var error = string.Empty;
            var errorState = false;
            try
            {
                Logging.LogDebug("User clicked on Shared Link");
                // Opens the link only when there is one with a non-empty URL. Otherwise it does
                // nothing, and the finally block still reports success.
                if (ShareViewManager.SharedLink != null && !string.IsNullOrEmpty(ShareViewManager.SharedLink.Url))
                {
                    ShareViewManager.OpenSharedLink();
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                errorState = true;
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
            finally
            {
                OnUserAction(new UserActionEventArgs("URLSharedLinkMenuButton", errorState, error, sw.ElapsedMilliseconds));
            }
        }

        public void EmailShareLink(IRibbonControl control)
        {
            var sw = Stopwatch.StartNew();
            var error = string.Empty;
            var errorState = false; //mailto is always successful
            try
            {
                Logging.LogDebug("User clicked on Email Shared Link");
                // The true argument goes straight to EmailShareLink. If it throws, the finally
                // block still reports an error.
                ShareViewManager.EmailShareLink(true);
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                errorState = true;
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
            finally
            {
                OnUserAction(new UserActionEventArgs("EmailSharedLinkMenuButton", errorState, error, sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Copies the link URL and shows the copied confirmation for about two seconds. The flag is
        /// set, the ribbon is invalidated so CopyToClipBoardConfirmation returns true, and the
        /// timer clears the flag later. Each call creates a new timer and stores it in the field in
        /// place of the old one.
        /// </summary>
        public void CopyToClipBoard(IRibbonControl ribbonControl)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                Logging.LogDebug("User clicked on copy Shared Link");
                _clipboardTimer = new Timer(2000);
                _clipboardTimer.Elapsed += _clipboardTimer_Elapsed;
                // Clipboard.SetText rejects an empty string. With no link URL this line throws
                // before the flag is set or the timer enabled, and the catch reports the failure.
                Clipboard.SetText(GetSharedLink(ribbonControl));
                _showClipboardConfirmation = true;
                // The countdown starts only after the text is on the clipboard and the flag is
                // set.
                _clipboardTimer.Enabled = true;
                CommonFunctions.InvalidateRibbon(_ribbon);
                OnUserAction(new UserActionEventArgs("CopySharedLinkMenuButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                OnUserAction(new UserActionEventArgs("CopySharedLinkMenuButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                throw;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, because no SynchronizingObject is set on the
        /// System.Timers.Timer. AutoReset keeps its default of true, so disabling the timer here is
        /// what makes this fire once rather than every two seconds. Errors are written to the
        /// console rather than rethrown.
        /// </summary>
        private void _clipboardTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _showClipboardConfirmation = false;
                _clipboardTimer.Enabled = false;
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// True from a copy until the timer elapses; it controls whether the copied confirmation is
        /// visible.
        /// </summary>
        public bool CopyToClipBoardConfirmation(IRibbonControl ribbonControl)
        {
            return _showClipboardConfirmation;
        }

        #endregion // "Share ribbon callbacks"

        #region Advanced Share ribbon callbacks

        /// <summary>
        /// Share dropdown command to change the access level of the shared link.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="itemId"></param>
        /// <param name="itemIndex"></param>
        public void ShareDropdownChangeAccessClick(IRibbonControl control, string itemId, int itemIndex)
        {
            try
            {
                Logging.LogDebug("User clicked on Change Enterprise Access");
                // Only the item index is used. It is expected to line up with AllowedAccessLevels,
                // the list that GetShareDropdownItemCount and GetShareDropdownItemLabel build the
                // dropdown from.
                ShareViewManager.HandlePermissionChange(itemIndex);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Selected dropdown entry: 0 with no link. Otherwise it is the index ShareViewManager maps
        /// the link's effective access to, with a missing access value treated as open.
        /// </summary>
        public int GetShareDropdownSelectedIndex(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            if (sharedLink == null)
            {
                return 0;
            }

            return ShareViewManager.IndexForAccessLevel(sharedLink.EffectiveAccess ?? BoxSharedLinkAccessType.open);
        }

        /// <summary>
        /// Item count for the dropdown. It is 0 when the manager or its allowed levels are null,
        /// which leaves the dropdown empty so Office asks for no item labels.
        /// </summary>
        public int GetShareDropdownItemCount(IRibbonControl control)
        {
            return ShareViewManager != null && ShareViewManager.AllowedAccessLevels != null
                ? ShareViewManager.AllowedAccessLevels.Count
                : 0;
        }

        public string GetShareDropdownItemLabel(IRibbonControl control, int itemIndex)
        {
            // The index comes from Office and is below the count that GetShareDropdownItemCount
            // returned.
            return ShareViewManager.AllowedAccessLevels[itemIndex].AccessLabel;
        }

        /// <summary>
        /// The allow-download checkbox is enabled only for links whose effective access is open or
        /// company. Any other access value, or null, keeps it disabled.
        /// </summary>
        public bool ChangePermissionEnabled(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            return sharedLink != null &&
                   (sharedLink.EffectiveAccess == BoxSharedLinkAccessType.open ||
                    sharedLink.EffectiveAccess == BoxSharedLinkAccessType.company);
        }

        /// <summary>
        /// Sends a permission with CanDownload set to the new checkbox state and CanPreview copied
        /// from the current link, so only the download flag changes. With no link, reading
        /// SharedLink.Permissions throws, and the failure is reported as AllowDownloadMenuButton.
        /// </summary>
        public void ChangePermissionClick(IRibbonControl control, bool isPressed)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                bool canPreview = ShareViewManager.SharedLink.Permissions.CanPreview;
                ShareViewManager.ChangePermission(new BoxPermission() { CanDownload = isPressed, CanPreview = canPreview });
                OnUserAction(new UserActionEventArgs("AllowDownloadMenuButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                OnUserAction(new UserActionEventArgs("AllowDownloadMenuButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                throw;
            }
        }

        /// <summary>
        /// Checked state: false with no link, and otherwise the link's CanDownload.
        /// </summary>
        public bool CanDownloadChecked(IRibbonControl control)
        {
            return ShareViewManager.SharedLink != null && ShareViewManager.SharedLink.Permissions.CanDownload;
        }

        /// <summary>
        /// Opens the date picker. Success is reported as soon as ShowDatePicker returns.
        /// </summary>
        public void ExpiryDateClick(IRibbonControl control)
        {
            var sw = Stopwatch.StartNew();
            var error = string.Empty;
            var errorState = false;
            try
            {
                ShareViewManager.ShowDatePicker();
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                errorState = true;
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
            finally
            {
                OnUserAction(new UserActionEventArgs("SetExpirationMenuButton", errorState, error, sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// IsExpiryVisible and SetExpiryLinkIsVisible split on UnsharedAt: a link with an expiry
        /// shows it, a link without one shows the option to set it, and no link hides both.
        /// </summary>
        public bool IsExpiryVisible(IRibbonControl control)
        {
            return ShareViewManager.SharedLink != null &&
                   ShareViewManager.SharedLink.UnsharedAt != null;
        }

        public bool SetExpiryLinkIsVisible(IRibbonControl control)
        {
            return ShareViewManager.SharedLink != null && ShareViewManager.SharedLink.UnsharedAt == null;
        }

        public void RemoveExpiryClick(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Remove Expiry");
                ShareViewManager.RemoveUnShareAt();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Advanced share options need both a link and the toggle. OnShow and ResetBackstage set
        /// the toggle back to collapsed.
        /// </summary>
        public bool GetShowAdvancedShareOptions(IRibbonControl control)
        {
            return ShareViewManager.SharedLink != null && _showAdvancedSharingFeatures;
        }

        #endregion // Advanced Share ribbon callbacks

        #region "Advanced account section callbacks"

        /// <summary>
        /// Flips the section and invalidates the ribbon so Office reads GetShowAdvancedShareOptions
        /// again. The flag keeps its value until the next OnShow or ResetBackstage.
        /// </summary>
        public void ShowAdvancedFeatures(IRibbonControl control)
        {
            _showAdvancedSharingFeatures = !_showAdvancedSharingFeatures;
            CommonFunctions.InvalidateRibbon(_ribbon);
        }

        /// <summary>
        /// AccountExpandVisible and AccountHideVisible read this flag as exact opposites for a
        /// signed-in user, so only one of the two buttons shows at a time.
        /// </summary>
        public void AccountDetailsToggle(IRibbonControl control)
        {
            _showAdvancedAccountFeatures = !_showAdvancedAccountFeatures;
            CommonFunctions.InvalidateRibbon(_ribbon);
        }

        public bool AccountExpandVisible(IRibbonControl control)
        {
            return UserIsAuthenticated() && !_showAdvancedAccountFeatures;
        }

        public bool AccountHideVisible(IRibbonControl control)
        {
            return UserIsAuthenticated() && _showAdvancedAccountFeatures;
        }

        /// <summary>
        /// Puts the user's name into the first placeholder of the SignedInAs template, or shows the
        /// Unavailable string when no user is returned.
        /// </summary>
        public string GetUserFullName(IRibbonControl control)
        {
            var user = LoginViewManager.AuthenticatedUser();
            return user == null ? CommonFunctions.GetString("Unavailable") : string.Format(CommonFunctions.GetString("SignedInAs"), user.Name);
        }

        /// <summary>
        /// Login counterpart of GetUserFullName, with the same Unavailable fallback.
        /// </summary>
        public string GetUserLogin(IRibbonControl control)
        {
            var user = LoginViewManager.AuthenticatedUser();
            return user == null ? CommonFunctions.GetString("Unavailable") : user.Login;
        }

        /// <summary>
        /// Always the same bundled image, whoever the user is.
        /// </summary>
        public Bitmap GetAccountAvatar(IRibbonControl control)
        {
            return CommonFunctions.GetObject("_64_docx") as Bitmap;
        }

        /// <summary>
        /// This method does not invalidate the ribbon itself. When UserLoggedOut is raised, the
        /// subscription in Initialize does that through ResetBackstage.
        /// </summary>
        public void SignOut(IRibbonControl control)
        {
            Logging.LogDebug("User clicked on SignOut");
            LoginViewManager.Logout();
        }

        #endregion "Advanced account section callbacks"

        #region "Info ribbon callbacks"
        /// <summary>
        /// Process.Start with a web address hands it to the shell, which opens it in the default
        /// browser.
        /// </summary>
        public void LearnMoreUrlClick(IRibbonControl control)
        {
            System.Diagnostics.Process.Start(Constants.BOX_WEB_URL);
        }
        /// <summary>
        /// Same shell launch as LearnMoreUrlClick, but with a fixed address written inline.
        /// </summary>
        public void SignUpUrlClick(IRibbonControl control)
        {
            System.Diagnostics.Process.Start("https://www.cloudfiles.example/pricing/");
        }
        #endregion // "Info ribbon callbacks"

        #endregion // Ribbon callbacks

        #region Ribbon icon callbacks

        /// <summary>
        /// Get the icon for the file ribbon items
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap GetFileIcon(IRibbonControl control)
        {
            // Picks the icon from the recent file's extension. Example: report.docx gives .docx
            // from Path.GetExtension, then docx once the dot is removed, and the image under the
            // docx key is returned if the list has one. An out-of-range index, an empty name, a
            // name with no extension and an unknown extension all fall back to the default key.
            var fileName = string.Empty;
            var id = GetControlId(control);
            if (RecentsViewManager.RecentFiles.Count > id && !string.IsNullOrEmpty(RecentsViewManager.RecentFiles[id].Name))
            {
                fileName = RecentsViewManager.RecentFiles[id].Name;
            }

            var imageList = CommonFunctions.GetImageList();

            if (string.IsNullOrEmpty(fileName))
            {
                return imageList.Images[_defaultIconExtension] as Bitmap;
            }

            var extension = Path.GetExtension(fileName).Replace(".", string.Empty);
            if (!string.IsNullOrEmpty(extension) && imageList.Images.ContainsKey(extension))
            {
                return imageList.Images[extension] as Bitmap;
            }

            return imageList.Images[_defaultIconExtension] as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap GetBrowseButtonIcon(IRibbonControl control)
        {
            // Same image key as BoxImage.
            return CommonFunctions.GetObject("icon_32") as Bitmap;
        }

        /// <summary>
        /// Get the icon for the folder ribbon items
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap GetFolderIcon(IRibbonControl control)
        {
            return CommonFunctions.GetObject("_16x16_folder_private") as Bitmap;
        }

        /// <summary>
        /// Get the box Sign In icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap SignInImage_GetImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("signin_illustration") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap SettingsImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("settings") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap InfoImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("learn_more") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap EmailImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("email") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap ShareImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("share_32") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap OpenImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("open_32") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap SaveImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("save_32") as Bitmap;
        }
        /// <summary>
        /// The image follows the current lock state, and a null lock manager counts as unlocked.
        /// </summary>
        public Bitmap LockUnlockImage(IRibbonControl control)
        {
            return FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked
                ? CommonFunctions.GetObject("lock") as Bitmap
                : CommonFunctions.GetObject("unlock") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap SignInImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("login") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap BoxImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("icon_32") as Bitmap;
        }

        /// <summary>
        /// Get the box icon associated with the button
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap ShareFromBoxImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("share_from_box") as Bitmap;
        }
        #endregion // Ribbon icon callbacks
        #region "Ribbon button tooltips"
        /// <summary>
        /// Share button tooltip
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RibbonShareTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonShareTooltip");
        }

        /// <summary>
        /// Upload button tooltip
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RibbonUploadTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonUploadTooltip");
        }

        /// <summary>
        /// View tooltip
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RibbonViewTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonViewTooltip");
        }
        /// <summary>
        /// Lock/unlock button tooltip
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RibbonLockUnlockTooltip(IRibbonControl ribbonControl)
        {
            // Three tooltips: locked by the current user; locked by someone else, with their name
            // and login filling the template's two placeholders; or unlocked, which also covers a
            // null manager.
            if (FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked)
            {
                if (FileLockUnlockManager.IsLockedByCurrentUser())
                {
                    return CommonFunctions.GetString("RibbonLockedAutoLockedTooltip");
                }

                // Reached only when the file is locked and the lock is not the current user's. The
                // locking user's name fills placeholder 0 and the login fills placeholder 1.
                var lockedBy = FileLockUnlockManager.CurrentBoxFileLockedBy;
                return string.Format(CommonFunctions.GetString("RibbonLockedTooltip"), lockedBy.Name, lockedBy.Login);
            }
            return CommonFunctions.GetString("RibbonUnlockedTooltip");
        }
        #endregion // "Ribbon button tooltips"
        #region "Ribbon button labels"
        /// <summary>
        /// Open from Box button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string OpenFromBoxLabel(IRibbonControl ribbonControl)
        {
            // Each label callback returns a localised string looked up by key. The key does not
            // always match the method name, so renaming a callback does not rename its text.
            return CommonFunctions.GetString(key: "RibbonOpenFromBox");
        }

        /// <summary>
        /// Sign In button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SignInLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonSignIn");
        }

        /// <summary>
        /// Share button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ShareLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "Share");
        }

        /// <summary>
        /// Save button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SaveLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "Save");
        }

        /// <summary>
        /// View button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ViewLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "View");
        }
        /// <summary>
        /// Lock/unlock button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string LockUnlockLabel(IRibbonControl ribbonControl)
        {
            // The label follows the lock state, with a null manager counting as unlocked, the same
            // as LockUnlockImage.
            if (FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked)
            {
                return CommonFunctions.GetString(key: "RibbonLockedLabel");
            }

            return CommonFunctions.GetString(key: "RibbonUnlockedLabel");
        }

        /// <summary>
        /// Use Box to share label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string UseBoxToShareLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonUseBoxToShare");
        }

        /// <summary>
        /// Learn more button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string LearnMoreLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonLearnMore");
        }

        /// <summary>
        /// Sign up button label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SignUpLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonSignUp");
        }

        /// <summary>
        /// Recent label. Displays 'Recent files'
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RecentFilesLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonRecentFiles");
        }

        /// <summary>
        /// Recent label. Displays 'Recent Folders'
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RecentFoldersLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonRecentFolders");
        }
        /// <summary>
        /// Settings label. Displays 'Settings'
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SettingsLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonSettings");
        }

        /// <summary>
        /// Browse in Box label. Displays 'Browse in Box'
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string BrowseBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonBrowseBox");
        }

        /// <summary>
        /// Info label. Displays 'Info'
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string InfoLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonInfoLabel");
        }

        /// <summary>
        /// Version label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string VersionLabel(IRibbonControl ribbonControl)
        {
            // Puts AssemblyVersion into the first placeholder of the localised template.
            return string.Format(CommonFunctions.GetString(key: "RibbonVersionLabel"), AssemblyVersion);
        }

        /// <summary>
        /// Save to Box label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SaveToBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonSaveToBox");
        }

        /// <summary>
        /// Share from Box label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ShareFromBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonShareFromBox");
        }

        /// <summary>
        /// Share a link label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ShareALinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonShareALink");
        }

        /// <summary>
        /// Share a link description label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ShareLinkDescriptionLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonSharedLinkDescription");
        }

        /// <summary>
        /// Share a link sign up label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SharedLinkSignUpInfoLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSharedLinkSignUpInfo");
        }

        /// <summary>
        /// Enable sharing label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string EnableSharingLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonEnableSharing");
        }

        /// <summary>
        /// Link URL label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string LinkUrlLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonLinkUrl");
        }

        /// <summary>
        /// Copy link label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CopyLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonCopyLink");
        }

        /// <summary>
        /// Remove link label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RemoveLinkLabel(IRibbonControl ribbonControl)
        {
            // RemoveLinkLabel reads RibbonRemoveLink, while RemoveShareLinkLabel below reads the
            // RemoveLinkLabel key; they are two separate strings.
            return CommonFunctions.GetString(key: "RibbonRemoveLink");
        }

        /// <summary>
        /// Email link label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string EmailLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonEmailLink");
        }

        /// <summary>
        /// Open access label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string OpenAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "OpenAccessLabel");
        }

        /// <summary>
        /// Company access label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CompanyAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "CompanyAccessLabel");
        }

        /// <summary>
        /// Collab access label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CollaboratorsAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "CollaboratorsAccessLabel");
        }

        /// <summary>
        /// Remove link label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RemoveShareLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RemoveLinkLabel");
        }

        /// <summary>
        /// Can preview label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CanPreviewLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "CanPreviewLabel");
        }

        /// <summary>
        /// Can download label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CanDownloadLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "CanDownloadLabel");
        }

        /// <summary>
        /// Set link expiration label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SetLinkExpirationLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "SetLinkExpirationLabel");
        }

        /// <summary>
        /// Remove expiry label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string RemoveExpiryLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RemoveExpiryLabel");
        }

        /// <summary>
        /// Show advanced features label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string ShowAdvancedFeaturesLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "ShowAdvancedFeaturesLabel");
        }

        /// <summary>
        /// Edit expiry label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string EditExpiryLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "EditExpiryLabel");
        }

        /// <summary>
        /// Account expand label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string AccountExpandLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "AccountExpand");
        }

        /// <summary>
        /// Account hide label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string AccountHideLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "AccountHide");
        }

        /// <summary>
        /// Sign out label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string SignOutLabel(IRibbonControl ribbonControl)
        {
            // The sign-out text comes from the SettingsLogout key, not from a key named after this
            // method.
            return CommonFunctions.GetString(key: "SettingsLogout");
        }

        /// <summary>
        /// Access level label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string AccessLevelLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "RibbonAccessLevel");
        }

        /// <summary>
        /// Open tab group
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string Office2010OpenTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "Office2010OpenTabLabel");
        }

        /// <summary>
        /// Save as tab group
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string Office2010SaveAsTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "Office2010SaveAsTabLabel");
        }

        /// <summary>
        /// Share tab group
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string Office2010ShareTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "Office2010ShareTabLabel");
        }

        /// <summary>
        /// Copy to clipboard feedback
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string CopiedToClipboardLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString(key: "CopiedToClipboardLabel");
        }

        /// <summary>
        /// Link expiry date label
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        public string LinkExpiresLabel(IRibbonControl ribbonControl)
        {
            // Empty when there is no link or no expiry. Otherwise the expiry date fills the
            // template's placeholder, formatted by ToShortDateString, which follows the current
            // culture.
            var sharedLink = ShareViewManager.SharedLink;
            return sharedLink == null || sharedLink.UnsharedAt == null
                ? string.Empty
                : string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"), sharedLink.UnsharedAt.Value.ToShortDateString());
        }

        public bool ShowSaveShareTab(IRibbonControl control)
        {
            // The save and share tab shows only while a document is open.
            return CommonFunctions.IsADocumentOpen();
        }

        #endregion // "Ribbon button labels"
        #region "Helper functions"
        /// <summary>
        /// Get the text of the embedded resource with the passed name
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        private static string GetResourceText(string resourceName)
        {
            // Checks every manifest resource name and compares them ignoring case, so the
            // requested name need not match the embedded casing. The first match is read to the
            // end as text, with StreamReader's default encoding detection, and null means nothing
            // matched.
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            foreach (var name in resourceNames)
            {
                if (string.Compare(resourceName, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The using block disposes the reader, which also closes the resource stream.
                    using (var resourceReader = new StreamReader(assembly.GetManifestResourceStream(name)))
                    {
                        return resourceReader.ReadToEnd();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recents view manager instance
        /// </summary>
        private static IRecentsViewManager RecentsViewManager
        {
            // Each access asks ServiceLocator again, so nothing is cached here and a callback that
            // reads the property twice does two lookups. The null checks in other callbacks cover
            // the case where this gives null.
            get { return ServiceLocator.Instance.GetService<IRecentsViewManager>(); }
        }

        /// <summary>
        /// Login view manager instance
        /// </summary>
        private static ILoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<ILoginViewManager>(); }
        }

        /// <summary>
        /// File view manager instance
        /// </summary>
        private static IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }

        /// <summary>
        /// File picker view manager instance
        /// </summary>
        private static IFilePickerViewManager FilePickerManager
        {
            get { return ServiceLocator.Instance.GetService<IFilePickerViewManager>(); }
        }

        /// <summary>
        /// Share view manager instance
        /// </summary>
        private static IShareViewManager ShareViewManager
        {
            get { return ServiceLocator.Instance.GetService<IShareViewManager>(); }
        }

        private static IFileLockUnlockManager FileLockUnlockManager
        {
            // Same per-access lookup as the other manager properties.
            get { return ServiceLocator.Instance.GetService<IFileLockUnlockManager>(); }
        }

        /// <summary>
        /// Called when the user action occurs
        /// </summary>
        /// <param name="e"></param>
        private void OnUserAction(UserActionEventArgs e)
        {
            // Raises UserAction only when something is subscribed, with this ribbon as the sender.
            if (UserAction != null)
            {
                UserAction(this, e);
            }
        }

        private bool UserIsAuthenticated()
        {
            // A missing login manager counts as signed out. That hides every control gated on
            // UserIsAuthenticated and shows the sign-in controls.
            return LoginViewManager != null && LoginViewManager.UserIsAuthenticated();
        }
        #endregion "Helper functions"
    }
}
