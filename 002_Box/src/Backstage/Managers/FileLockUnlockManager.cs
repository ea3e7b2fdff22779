 /*
  * Tracks the lock state of the active Box file, locks and unlocks it through the Box client, and
  * keeps a 30-minute automatic lock in place while the file is open. A switch to a different Box
  * file resets the auto-lock status and calls AutoLockDocument. That method refreshes the lock
  * information and, if the file is unlocked or the user's own lock is near expiry, locks it and
  * starts a 25-minute timer that repeats the check. Every update of the tracked file goes through
  * SetCurrentBoxFileAndRaiseEvent. OnDocumentBeingClosed releases the auto lock in the background.
  */
 using Box.Backstage.Utils;
using System;
using System.Net;
using Box.FileSharing;
using Box.Backstage.Services;
using Box.Backstage.Forms;
using System.Windows.Forms;
using System.Timers;
using Box.GlobalLibrary;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Box.Backstage.Managers
{
    public class FileLockUnlockManager : IFileLockUnlockManager
    {
        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms, i.e. 30 minutes; it is used both as the length of an auto
        /// lock and as the "near expiry" window.
        /// </summary>
        private const int AutoLockTime = 30 * 60 * 1000;
        /// <summary>
        /// 1,800,000 - 300,000 = 1,500,000 ms, so the refresh timer fires at 25 minutes, five
        /// minutes before an auto lock set at the start of that period expires.
        /// </summary>
        private const int AutoLockRefreshTimerTimeout = AutoLockTime - (5 * 60 * 1000);

        /// <summary>
        /// Set by the unlocking timer when the user cancels the unlock dialog, and reset to false
        /// at the start of every OnDocumentBeingClosed.
        /// </summary>
        public bool UserCancelledClose { get; private set; }
        public System.EventHandler OnLockStatusChanged { get; set; }

        public bool IsAutoLocked
        {
            get { return _autoLockStatus == AutoLockStatus.AutoLocked; }
        }

        private Timer _autoLockTimer;
        private Timer _unlockingTimer;
        /// <summary>
        /// Serializes RefreshLockInformationSync calls, which can be queued on several thread-pool
        /// threads at once.
        /// </summary>
        private readonly object _refreshLockInfoLock;
        /// <summary>
        /// Held by the auto-lock worker and by the close-time unlock thread, so that locking and
        /// unlocking of the document do not interleave.
        /// </summary>
        private readonly object _autoLockDocumentLock;
        /// <summary>
        /// None and AutoLocked let AutoLockDocument lock or renew the lock. AutoLockError and
        /// Manual make it skip until a switch to a different Box file resets the status to None.
        /// </summary>
        private AutoLockStatus _autoLockStatus;

        /// <summary>
        /// The Box file for which auto-locking was last started; it tells a real switch to another
        /// file apart from a repeated DocumentChanged for the same file.
        /// </summary>
        private BoxFile LastAutoLockedBoxFile { get; set; }
        /// <summary>
        /// The last file information received from the client; the lock properties read from it, so
        /// they reflect the latest fetch, not the server at this moment.
        /// </summary>
        private BoxFile CurrentBoxFile { get; set; }

        private string CurrentBoxFileLockedByUserId 
        {
            get { return (CurrentBoxFileLockedBy == null) ? null : CurrentBoxFileLockedBy.Id; }
        }

        public BoxUser CurrentBoxFileLockedBy
        {
            get
            {
                if (CurrentBoxFile == null || CurrentBoxFile.Lock == null)
                    return null;

                return CurrentBoxFile.Lock.CreatedBy;
            }
        }
        public bool IsFileLocked
        { 
            get { return (CurrentBoxFile != null && CurrentBoxFile.Lock != null); }
        }

        private static IFileViewManager FileViewManager => ServiceLocator.Instance.GetService<IFileViewManager>();
        private static IEventsManager EventsManager => ServiceLocator.Instance.GetService<IEventsManager>();

        private enum AutoLockStatus
        {
            None, AutoLocked, AutoLockError, Manual
        }

        private delegate void OnUnlockSucceddedDelegate();

        private IMessageService dialog;
        private readonly IBoxClientService clientService;
        private readonly ILoginViewManager loginViewManager;
        private readonly ISyncronizationContext syncronizationContext;

        public FileLockUnlockManager(IBoxClientService clientService, ILoginViewManager loginViewManager, 
            ISyncronizationContext syncronizationContext, IMessageService messageService)
        {
            this.clientService = clientService;
            this.loginViewManager = loginViewManager;
            this.syncronizationContext = syncronizationContext;
            this.dialog = messageService;
            _refreshLockInfoLock = new object();
            _autoLockDocumentLock = new object();
            _autoLockStatus = AutoLockStatus.None;
            LastAutoLockedBoxFile = null;

            // Each lock event for the active file fetches its information again, so the lock
            // status and OnLockStatusChanged follow changes made elsewhere.
            EventsManager.EventsReceived += (s, e) => RefreshLockInformation();
            FileViewManager.DocumentChanged += (s, e) =>
            {
                Logging.LogInfo("Document Changed. Current document: {0}",
                    CommonFunctions.FullDocumentName());
                BoxFile boxFile = FileViewManager.CurrentActiveBoxFile();
                // Auto-locking restarts only when the id differs from the last auto-locked file; a
                // repeated DocumentChanged for the same file id leaves the status and timers as
                // they are, so a Manual status is not overridden.
                if (boxFile != null && (LastAutoLockedBoxFile == null || boxFile.Id != LastAutoLockedBoxFile.Id))
                {
                    Logging.LogInfo("File is really changed from {0} to {1}", 
                        (LastAutoLockedBoxFile == null) ? "null" : LastAutoLockedBoxFile.Id, boxFile.Id);
                    LastAutoLockedBoxFile = boxFile;
                    _autoLockStatus = AutoLockStatus.None;
                    CancelUnlockingTimer();
                    AutoLockDocument();
                }
                else if (boxFile == null)
                {
                    _autoLockStatus = AutoLockStatus.None;
                    LastAutoLockedBoxFile = null;
                    CancelUnlockingTimer();
                }
            };
            // Client responses carrying a FileEventArgs update the tracked file too; other
            // argument types are ignored.
            this.clientService.NewFileInfoAvailable += (s, e) =>
            {
                var eventArgs = e as FileEventArgs;
                if (eventArgs != null)
                {
                    SetCurrentBoxFileAndRaiseEvent(eventArgs.File);
                }
            };
        }

        public bool IsLockedByCurrentUser()
        {
            // Ids are compared case-insensitively; with no signed-in user or no lock the result is
            // false, because a null locker id never equals a user id.
            return loginViewManager.AuthenticatedUser() != null && loginViewManager.AuthenticatedUser().Id
                .Equals(CurrentBoxFileLockedByUserId, StringComparison.InvariantCultureIgnoreCase);
        }       

        public void Lock()
        {
            // Runs the lock off the calling thread; the outcome shows only through the state
            // changes and any error dialog.
            ThreadPool.QueueUserWorkItem(state => LockSync());
        }

        public bool LockSync(DateTime? expiresAt = null)
        {
            try
            {
                // The active file is read on the UI thread because LockSync can run on a worker
                // thread.
                var file = syncronizationContext.ExecFunctionOnUIThread(() => FileViewManager.CurrentActiveBoxFile());

                if (file != null)
                {
                    // A null expiresAt is passed through as is; the auto-lock path passes a time
                    // 30 minutes ahead.
                    IBoxResponse<BoxFile> boxResponse = clientService.Lock(file.Id, expiresAt, false);
                    SetCurrentBoxFileAndRaiseEvent(boxResponse.ResponseObject);
                    ThreadPool.QueueUserWorkItem(state => RefreshLockInformation());
                    Logging.LogDebug("File successfully locked");
                    // Every successful lock marks the status Manual; AutoLockDocument overwrites
                    // it with AutoLocked right after its own call succeeds, so only locks made
                    // through Lock stay Manual and stop auto-locking.
                    _autoLockStatus = AutoLockStatus.Manual;
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleLockUnlockFailure(ex, CommonFunctions.GetString("LockActionName"));
            }
            // Reached when there is no active Box file or when the lock call threw.
            return false;
        }

        public void Unlock()
        {
            ThreadPool.QueueUserWorkItem(state => UnlockSync());
        }

        public bool UnlockSync(string fileId = null)
        {
            try
            {
                if (fileId == null)
                {
                    // Without an explicit id, the active file's id is read on the calling thread;
                    // if no Box file is active, the resulting exception goes to the failure path
                    // below.
                    fileId = FileViewManager.CurrentActiveBoxFile().Id;
                }
                IBoxResponse<BoxFile> boxResponse = clientService.Unlock(fileId);
                SetCurrentBoxFileAndRaiseEvent(boxResponse.ResponseObject);
                ThreadPool.QueueUserWorkItem(state => RefreshLockInformation());
                Logging.LogDebug("File successfully unlocked");
                // As in LockSync, the status becomes Manual so auto-locking stops for this file;
                // OnDocumentBeingClosed sets it back to None after a successful unlock.
                _autoLockStatus = AutoLockStatus.Manual;
                return true;
            }
            catch (Exception ex)
            {
                HandleLockUnlockFailure(ex, CommonFunctions.GetString("UnlockActionName"));
                return false;
            }
        }

        /// <summary>
        /// Logs the error, shows a dialog chosen by HTTP status, then refreshes so the tracked lock
        /// state matches the server after the failed attempt.
        /// </summary>
        private void HandleLockUnlockFailure(Exception ex, string actionName)
        {
            Logging.LogException(ex, Logging.GetModuleAndMethodName());
            BoxException boxException;
            if ((boxException = ex as BoxException) != null)
            {
                switch (boxException.StatusCode)
                {
                    // A 401 signs the user out before asking them to sign in again.
                    case HttpStatusCode.Unauthorized:
                        Logging.LogError("User is not authorized. Logout.");
                        loginViewManager.Logout();
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorLockUnlockSignIn", actionName, null, null, null);
                        break;
                    case HttpStatusCode.Forbidden:
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorLockUnlockForbidden", actionName, null, null, null);
                        break;
                    case HttpStatusCode.NotFound:
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorLockUnlockNotFound", actionName, null, null, null);
                        break;
                    // Any other status, and exceptions that are not BoxException below, get the
                    // generic message.
                    default:
                        dialog.ShowDialog(MessageBoxButtons.OK, "ErrorLockUnlockDefault", actionName, null, null, null);
                        break;
                }
            }
            else
            {
                dialog.ShowDialog(MessageBoxButtons.OK, "ErrorLockUnlockDefault", actionName, null, null, null);
            }
            RefreshLockInformation();
        }

        /// <summary>
        /// Checks for an active Box file on the calling thread and queues the fetch; with none, the
        /// tracked file is cleared without raising OnLockStatusChanged.
        /// </summary>
        private void RefreshLockInformation()
        {
            if (FileViewManager.CurrentActiveBoxFile() != null)
            {
                ThreadPool.QueueUserWorkItem(state => RefreshLockInformationSync());
            }
            else
            {
                CurrentBoxFile = null;
            }
        }

        public void RefreshLockInformationSync()
        {
            try
            {
                lock (_refreshLockInfoLock)
                {
                    // The active file is read again inside the lock, so the fetch uses the file
                    // that is active when this call actually runs, not when it was queued.
                    var file = syncronizationContext.ExecFunctionOnUIThread(() => FileViewManager.CurrentActiveBoxFile());
                    if (file != null)
                    {
                        IBoxResponse<BoxFile> boxResponse = clientService.GetFileInformation(file.Id);
                        SetCurrentBoxFileAndRaiseEvent(boxResponse.ResponseObject);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the tracked file keeps its previous value.
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Replaces the tracked file and raises OnLockStatusChanged only when the locking user's id
        /// changes, compared case-insensitively. Example: unlocked (null) to locked by "42" fires;
        /// a refresh still locked by "42" does not; "42" back to null fires again.
        /// </summary>
        private void SetCurrentBoxFileAndRaiseEvent(BoxFile file)
        {
            var oldLockedByUserId = CurrentBoxFileLockedByUserId;
            CurrentBoxFile = file;
            if (!String.Equals(oldLockedByUserId, CurrentBoxFileLockedByUserId, StringComparison.InvariantCultureIgnoreCase))
            {
                CommonFunctions.FireEvent(this, OnLockStatusChanged);
            }
        }

        private void AutoLockDocument()
        {
            Logging.LogDebug("AutoLockDocument");
            CancelAutoRefreshTimer(); // To stop to auto refresh lock while the lock refresh or auto lock is pending

            var file = syncronizationContext.ExecFunctionOnUIThread(() => FileViewManager.CurrentActiveBoxFile());

            if (file != null)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // The fresh fetch lets the checks below see the current lock and expiry before
                    // deciding to lock.
                    RefreshLockInformationSync();
                    lock (_autoLockDocumentLock)
                    {
                        // Manual or AutoLockError stops auto-locking here; AutoLocked passes so
                        // the user's own lock can be renewed.
                        if (_autoLockStatus == AutoLockStatus.None || _autoLockStatus == AutoLockStatus.AutoLocked)
                        {
                            // Example: auto-locked at 0:00 with expiry 0:30; the timer fires at
                            // 0:25, five minutes remain, which is under 30, so the file is locked
                            // again with expiry 0:55. A lock held by another user is locked and
                            // never near expiry, so it is left alone.
                            if (!IsFileLocked || IsLockNearExpiry())
                            {
                                Logging.LogInfo("Attempting to lock file");
                                // DateTime.Now is local time; the new expiry is 30 minutes from
                                // now.
                                if (LockSync(DateTime.Now.AddMilliseconds(AutoLockTime)))
                                {
                                    Logging.LogDebug("File successfully auto locked");
                                    // Set after LockSync returns, replacing the Manual status that
                                    // LockSync sets.
                                    _autoLockStatus = AutoLockStatus.AutoLocked;
                                    StartAutoLockTimer();
                                }
                                else
                                {
                                    // The refresh timer is not restarted after a failure, and this
                                    // status blocks further auto-lock attempts until another Box
                                    // file becomes active.
                                    _autoLockStatus = AutoLockStatus.AutoLockError;
                                    Logging.LogDebug("Auto locking failed");
                                }

                                // Raised whether locking succeeded or failed, on top of any event
                                // raised when the tracked file changed.
                                CommonFunctions.FireEvent(this, OnLockStatusChanged);
                                return;
                            }
                        }
                        // Also logged when the status is Manual or AutoLockError and nothing was
                        // tried.
                        Logging.LogDebug("File is locked and the lock is not near expiry");
                    }
                });
            }
            else
            {
                // The refresh timer stays cancelled here, so auto-locking resumes only on a later
                // document change.
                Logging.LogDebug("Current file is not a Box file");
            }
        }

        private void CancelAutoRefreshTimer()
        {
            if (_autoLockTimer != null)
            {
                Logging.LogInfo("Cancel auto lock timer");
                // Closing the timer releases it so its Elapsed handler does not run again.
                _autoLockTimer.Close();
                _autoLockTimer = null;
            }
        }

        private void StartAutoLockTimer() //auto lock mechanism
        {
            CancelAutoRefreshTimer();
            Logging.LogInfo("Start auto lock timer");
            // System.Timers.Timer repeats by default, but each Elapsed runs AutoLockDocument,
            // which cancels this timer first and starts a new one only after a successful lock.
            _autoLockTimer = new Timer(AutoLockRefreshTimerTimeout);
            _autoLockTimer.Elapsed += (s, e) =>
            {
                // Elapsed runs on a thread-pool thread, so the document name is read on the UI
                // thread.
                string fileName = syncronizationContext.ExecFunctionOnUIThread(() => CommonFunctions.FullDocumentName());
                Logging.LogInfo("Auto lock timer expired. Current document: {0}", fileName);

                AutoLockDocument();
            };
            _autoLockTimer.Start();
        }

        /// <summary>
        /// Returns true when a background unlock has been started and false when there is nothing
        /// to release. A lock qualifies only if the current user holds it and its expiry is set and
        /// falls within 30 minutes, which covers auto locks but not a lock without an expiry.
        /// </summary>
        public bool OnDocumentBeingClosed()
        {
            Logging.LogDebug("OnDocumentBeingClosed");
            UserCancelledClose = false;

            var file = FileViewManager.CurrentActiveBoxFile();

            if (file != null && IsFileLocked && IsLockNearExpiry())
            {
                // The dialog is created first so that the unlock thread can mark it finished even
                // before it is shown.
                var dialogObj = new UnlockingMessageBox();
                var bkThread = new Thread(() =>
                {
                    lock (_autoLockDocumentLock)
                    {
                        Logging.LogInfo("Attempt to unlock file");
                        // The status returns to None only on success; on failure
                        // HandleLockUnlockFailure has already shown an error.
                        if (UnlockSync(file.Id))
                            _autoLockStatus = AutoLockStatus.None;

                        // Unlock finished: disable the "Cancel" button
                        if (dialogObj.InvokeRequired)
                        {
                            var d = new OnUnlockSucceddedDelegate(dialogObj.OnUnlockSuccedded);
                            dialogObj.Invoke(d);
                        }
                        else
                        {
                            dialogObj.OnUnlockSuccedded();
                        }

                        // Stops the three-second timer so the dialog is not shown when the unlock
                        // finishes first.
                        CancelUnlockingTimer();
                        // Released here when the unlock completes; the timer handler below also
                        // releases it after its dialog.
                        CommonFunctions.ReleaseClosingDocumentSemaphore();
                    }
                });
                bkThread.Start();
                // If the unlock takes longer than 3000 ms, the dialog is shown with a cancel
                // option.
                _unlockingTimer = new Timer(3000);
                _unlockingTimer.Elapsed += (s, e) =>
                {
                    _unlockingTimer.Close();
                    _unlockingTimer = null;
                    dialogObj.ShowDialogWithInvoke("Unlocking", file.Name, null, null, null);
                    // Cancel locks the file again through AutoLockDocument and records that the
                    // close was cancelled.
                    if (dialogObj.FinalResult() == UnlockingMessageBox.Result.Cancel)
                    {
                        Logging.LogInfo("User clicked cancel on auto unlock dialog. cancel unlock operation");
                        AutoLockDocument();
                        UserCancelledClose = true;
                    }

                    CommonFunctions.ReleaseClosingDocumentSemaphore();
                };
                _unlockingTimer.Start();
                return true;
            }
            else
            {
                Logging.LogDebug("File is either not a box file or not auto locked");
                return false;
            }
        }

        /// <summary>
        /// Closing the timer before Elapsed stops the pending unlocking dialog from appearing.
        /// </summary>
        private void CancelUnlockingTimer()
        {
            if (_unlockingTimer != null)
            {
                _unlockingTimer.Close();
                _unlockingTimer = null;
            }
        }

        /// <summary>
        /// True only for a lock held by the current user whose expiry is set and falls within the
        /// next 30 minutes; a lock without an expiry, or one held by someone else, is never near
        /// expiry.
        /// </summary>
        private bool IsLockNearExpiry()
        {
            if (IsLockedByCurrentUser() &&
                CurrentBoxFile.Lock.ExpiresAt != null &&
                CurrentBoxFile.Lock.ExpiresAt < DateTime.Now.AddMilliseconds(AutoLockTime))
                return true; //less than 30 minutes remaining

            return false;
        }
    }
}
