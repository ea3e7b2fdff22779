/*
 * Starts and stops the lock/unlock long-poll loop so that it runs only while a user is signed in
 * and the active document is a Box file. Each lock event that loop reports is passed on as
 * EventsReceived. The constructor wires the sign-in, sign-out, document-change and
 * transfer-completed notifications to SubscribeUnsubscribeForEvents, which checks that condition
 * again each time. The shared state is one CancellationTokenSource: a live one means a loop is
 * running, and cancelling it is how both the else branch and Stop end the loop.
 */
using System;
using System.Threading;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    public class EventsManager : IEventsManager
    {
        /// <summary>
        /// Resolved through the service locator on every read, not cached.
        /// </summary>
        private static ILoginViewManager LoginViewManager => ServiceLocator.Instance.GetService<ILoginViewManager>();
        private static IFileViewManager FileViewManager => ServiceLocator.Instance.GetService<IFileViewManager>();
        
        public event EventHandler EventsReceived;

        private ILongPollLockUnlockManager longPollManager;
        private CancellationTokenSource tokenSource;

        public EventsManager(ILongPollLockUnlockManager longPollManager)
        {
            this.longPollManager = longPollManager;

            longPollManager.LockUnlockEventReceived += (s, e) => OnLockUnlockEvent();
            LoginViewManager.UserLoggedIn += (s, e) => SubscribeUnsubscribeForEvents();
            LoginViewManager.UserLoggedOut += (s, e) => SubscribeUnsubscribeForEvents();
            FileViewManager.DocumentChanged += (s, e) => SubscribeUnsubscribeForEvents();
            FileViewManager.FileTransferCompleted += (s, e) => SubscribeUnsubscribeForEvents();
        }

        private void OnLockUnlockEvent()
        {
            CommonFunctions.FireEvent(this, EventsReceived);
        }
        
        public void SubscribeUnsubscribeForEvents()
        {
            if (LoginViewManager.UserIsAuthenticated() && FileViewManager.ActiveDocumentIsBoxFile)
            {
                try
                {
                    // A new token and loop are created only when no loop is live, so repeated
                    // login, document or transfer notifications while a loop runs do not start a
                    // second poll.
                    if (tokenSource == null || tokenSource.IsCancellationRequested)
                    {
                        tokenSource = new CancellationTokenSource();
                        longPollManager.Start(tokenSource.Token);
                    }
                }
                catch (Exception ex)
                {
                    // On error, cancel the token just in case
                    tokenSource?.Cancel();
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
            else
            {
                Logging.LogInfo($"{nameof(SubscribeUnsubscribeForEvents)}: User is not logged in or current document is not a box file");
                // Cancelling leaves the source in place, and the IsCancellationRequested check
                // above lets the next qualifying call replace it.
                tokenSource?.Cancel();
            }
        }

        public void Stop()
        {
            tokenSource?.Cancel();
        }
    }
}
