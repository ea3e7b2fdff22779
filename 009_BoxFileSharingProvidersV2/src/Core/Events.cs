using Newtonsoft.Json;

namespace Box.FileSharing
{
    /// <summary>
    /// A page of the user's event stream and the position to read from next.
    /// </summary>
    public class UserEvents
    {
        public string NextStreamPosition { get; set; }
        public UserEventsEntries[] Entries { get; set; }
    }

    public class UserEventsEntries
    {
        public string EventId { get; set; }
        public string EventType { get; set; }
        public UserEventsSource Source { get; set; }
    }

    /// <summary>
    /// The item an event is about; File reads it as a file.
    /// </summary>
    public class UserEventsSource : BoxFile
    {
        [JsonIgnore]
        public BoxFile File => this;
    }

    /// <summary>
    /// Answer to OPTIONS events: the realtime servers to long poll.
    /// </summary>
    public class EventOptions
    {
        public EventOptionsEntries[] Entries { get; set; }
    }

    public class EventOptionsEntries
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Answer of the realtime server: "new_change" or "reconnect".
    /// </summary>
    public class LongPollResponse
    {
        public string Message { get; set; }
    }

    public delegate void LongPollHandler(LongPollResponse response);
}
