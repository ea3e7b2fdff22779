using System;
using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Lock state of the open cloud document and the lock and unlock actions.
    /// </summary>
    public interface IFileLockUnlockManager
    {
        bool UserCancelledClose { get; }

        EventHandler OnLockStatusChanged { get; set; }

        BoxUser CurrentBoxFileLockedBy { get; }

        bool IsFileLocked { get; }

        bool IsLockedByCurrentUser();

        void Lock();

        void Unlock();

        bool UnlockSync(string fileId = null);

        void RefreshLockInformationSync();

        bool OnDocumentBeingClosed();
    }
}
