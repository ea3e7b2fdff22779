/*
 * Runs the long-poll loop on a thread-pool thread and turns lock-created and lock-destroyed events
 * for the active Box file into LockUnlockEventReceived. Start first retries Initialize, then calls
 * Poll over and over, waiting between attempts with an interval that doubles on failure and resets
 * on success. The cancellation token ends both loops and cuts any wait short. Event batches arrive
 * in OnLongPoll, which filters them and raises at most one event per batch.
 */
using System;
using System.Linq;
using System.Threading;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    public class LongPollLockUnlockManager : ILongPollLockUnlockManager
    {
        private const int minRecoveryTimeInterval = 1000;
        private const int maxRecoveryTimeInterval = 60000;

        private static IFileViewManager FileViewManager => ServiceLocator.Instance.GetService<IFileViewManager>();

        public event EventHandler LockUnlockEventReceived;

        private int nextRecoveryTimeInterval = minRecoveryTimeInterval;
        private string lastEventId;
        private readonly string[] eventTypes = { "LOCK_CREATE", "LOCK_DESTROY" };
        private ILongPollManager longPoll;

        public LongPollLockUnlockManager(ILongPollManager longPoll)
        {
            this.longPoll = longPoll;
            longPoll.LongPollEventReceived += (s, e) => OnLongPoll(e);
        }

        public virtual void Start(CancellationToken cancellationToken)
        {
            Logging.LogDebug("Long poll start");
            ThreadPool.QueueUserWorkItem(async state =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (longPoll.Initialize())
                    {
                        break;
                    }
                    else
                    {
                        // Initialization failed.  Back off and keep trying.
                        cancellationToken.WaitHandle.WaitOne(nextRecoveryTimeInterval);
                        BumpRecoveryTime();
                    }
                }
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (await longPoll.Poll(cancellationToken))
                    {
                        ResetRecoveryTime();
                    }
                    else
                    {
                        BumpRecoveryTime();
                    }
                    // Even after a successful poll the loop waits the reset 1000 ms before polling
                    // again; WaitOne returns early once the token is cancelled.
                    cancellationToken.WaitHandle.WaitOne(nextRecoveryTimeInterval);
                }
            });
        }

        private void OnLongPoll(UserEvents userEvents)
        {
            try
            {
                // Keeps only lock-create or lock-destroy entries whose source file id equals the
                // active Box file's id; an exception, for example while reading the active file,
                // is only logged.
                UserEventsEntries[] unprocessedEvents = userEvents.Entries.Where(x => eventTypes.Contains(x.EventType) 
                                                                                      && x.Source?.File.Id == FileViewManager.CurrentActiveBoxFile().Id).ToList().ToArray(); 
                                         
                foreach (UserEventsEntries currentEvent in unprocessedEvents)
                {
                    // Only the latest event id is remembered. Example: with lastEventId "e1" and
                    // matching entries "e1" then "e2", the first is skipped, the event fires for
                    // "e2", and "e2" is stored.
                    if (currentEvent.EventId != lastEventId)
                    {
                        lastEventId = currentEvent.EventId;
                        CommonFunctions.FireEvent(this, LockUnlockEventReceived);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        public virtual void BumpRecoveryTime()
        {
            // Doubling from 1000 ms gives 2000, 4000, and so on to 32000, then 64000, which is
            // capped at 60000.
            nextRecoveryTimeInterval *= 2;
            if (nextRecoveryTimeInterval > maxRecoveryTimeInterval)
            {
                nextRecoveryTimeInterval = maxRecoveryTimeInterval;
            }
        }

        public virtual void ResetRecoveryTime()
        {
            nextRecoveryTimeInterval = minRecoveryTimeInterval;
        }
    }
}
