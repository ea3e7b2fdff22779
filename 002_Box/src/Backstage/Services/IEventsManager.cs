using System;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Follows the user's event stream while signed in.
    /// </summary>
    public interface IEventsManager
    {
        event EventHandler EventsReceived;

        void SubscribeUnsubscribeForEvents();

        void Stop();
    }
}
