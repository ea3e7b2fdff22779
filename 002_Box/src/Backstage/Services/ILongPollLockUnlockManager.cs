using System;
using System.Threading;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Long poll loop that reports lock and unlock events.
    /// </summary>
    public interface ILongPollLockUnlockManager
    {
        event EventHandler LockUnlockEventReceived;

        void Start(CancellationToken cancellationToken);
    }
}
