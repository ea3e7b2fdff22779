/*
 * Wraps the Box events API for long polling. Initialize records the current stream position and
 * the realtime server URL, and each Poll either drains queued events or waits on that URL for a
 * notification. When a notification reports a change, Handler reads the new events from the stored
 * stream position and raises LongPollEventReceived with the batch. The subscribed and
 * more_events_pending flags carry state from one Poll call to the next, and Poll relies on the URL
 * set by Initialize.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Box.Backstage.Services;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    public class LongPollManager : ILongPollManager
    {
        /// <summary>
        /// Page size for event reads; a full page of 100 is taken as a sign that more events may be
        /// waiting.
        /// </summary>
        private const int maximumNumberOfEvents = 100;

        private IBoxClientService clientService;
        private string streamPosition;
        private Uri realtimeURL;
        private bool subscribed;
        private bool more_events_pending;

        public event EventHandler<UserEvents> LongPollEventReceived;

        public LongPollManager(IBoxClientService clientService)
        {
            this.clientService = clientService;
            // Stays empty until Initialize stores the position returned for the "now" request.
            streamPosition = string.Empty;
        }

        public bool Initialize()
        {
            Logging.LogDebug("Initialize stream position for events");
            try
            {
                // Reading from "now" skips earlier history, so only events after initialization
                // are reported.
                IBoxResponse<UserEvents> defaultUserEvent = clientService.UserEvents("now", maximumNumberOfEvents);
                var defaultUserEvents = defaultUserEvent.ResponseObject;
                if (!string.IsNullOrWhiteSpace(defaultUserEvents?.NextStreamPosition))
                {
                    streamPosition = defaultUserEvents.NextStreamPosition;
                }
                else
                {
                    Logging.LogError("Didn't get expected stream position");
                    return false;
                }

                IBoxResponse<EventOptions> response = clientService.EventOptions();
                EventOptions eventOptions = response.ResponseObject;
                if (eventOptions?.Entries?.Length > 0)
                {
                    // Only the first entry's URL is used.
                    realtimeURL = new Uri(eventOptions.Entries[0].Url);
                    return true;
                }
                else
                {
                    Logging.LogError("Didn't get expected realtime server url");
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            return false;
        }

        public async Task<bool> Poll(CancellationToken cancellationToken)
        {
            Logging.LogDebug("Polling for events");
            try
            {
                // Before subscribing to notifications we want to get all the queued events first.
                if (more_events_pending)
                {
                    Logging.LogDebug("Reading remaining events");
                    GetEvents();
                    // Returns without opening a long poll; the caller's next Poll reads the
                    // following page.
                    return true;
                }
                
                Uri uri = realtimeURL;
                // After the first change notification, "/subscribe" in the path is replaced by
                // "/check"; a reconnect, an unknown message or an error clears subscribed and
                // returns to the original URL.
                if (subscribed)
                {
                    UriBuilder ub = new UriBuilder(realtimeURL);
                    ub.Path = ub.Path.Replace("/subscribe", "/check");
                    uri = ub.Uri;
                }
                
                await clientService.LongPollSubscribe(uri, Handler, cancellationToken);
                return true;
            }
            catch (OperationCanceledException)
            {
                Logging.LogInfo("Long poll cancelled");
                // Cancellation counts as success so the caller does not back off; its loop then
                // ends on the token.
                return true;
            }
            catch (WebException ex)
            {
                if ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.BadRequest)
                {
                    // This will happen if the subscription for notifications ever timesout.
                    // At this stage we need to restart the longpolling process.
                    Logging.LogInfo("Long poll ended, restarting");
                }
                else
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
                subscribed = false;
                // False makes the caller double its wait before the next attempt, and the cleared
                // flag restarts from the subscribe URL.
                return false;
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
                subscribed = false;
                return false;
            }
        }

        private void Handler(LongPollResponse longPoll)
        {
            // Message values other than the two handled ones are logged and treated like a
            // reconnect.
            switch (longPoll.Message)
            {
                case "new_change":
                    Logging.LogInfo("Long poll new_change received");
                    GetEvents();
                    subscribed = true;
                    break;
                case "reconnect":
                    Logging.LogInfo("Long poll reconnect received");
                    subscribed = false;
                    break;
                default:
                    Logging.LogError("Subscribe returned unknown message: " + longPoll.Message);
                    subscribed = false;
                    break;
            }
        }

        private void GetEvents()
        {
            Logging.LogDebug($"Getting the events since {streamPosition}");
            
            // Cleared before the read so that a failed request does not keep Poll in the draining
            // branch.
            more_events_pending = false;
            IBoxResponse<UserEvents> userEventsResponse = clientService.UserEvents(streamPosition, maximumNumberOfEvents);
            var userEvents = userEventsResponse.ResponseObject;
            if (!string.IsNullOrWhiteSpace(userEvents?.NextStreamPosition))
            {
                Logging.LogDebug($"Number of events received: {userEvents?.Entries.Length}");
                // The position advances even when the page is empty.
                streamPosition = userEvents.NextStreamPosition;
                if ((userEvents != null) && (userEvents.Entries.Length > 0))
                {
                    LongPollEventReceived?.Invoke(this, userEvents);
                    // Example: 250 queued events arrive as pages of 100, 100 and 50; the first two
                    // pages set the flag, the page of 50 does not, so long polling resumes after
                    // it.
                    if (userEvents?.Entries.Length == maximumNumberOfEvents)
                    {
                        Logging.LogDebug($"Maximum number of events received");
                        more_events_pending = true;
                    }
                }
            }
            else
            {
                Logging.LogError("Didn't get expected user events");
            }
        }
    }
}
