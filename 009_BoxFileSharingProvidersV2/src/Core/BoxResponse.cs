/*
 * A service call's result is carried as the parsed object together with its HTTP status and a
 * success flag, while a transfer reports progress through IBoxProgress's Report alongside a
 * ProgressChanged event.
 */
using System.ComponentModel;
using System.Net;

namespace Box.FileSharing
{
    public interface IBoxResponse<T>
    {
        T ResponseObject { get; }
        HttpStatusCode StatusCode { get; }
        bool Success { get; }
    }

    public class BoxResponse<T> : IBoxResponse<T>
    {
        public T ResponseObject { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>
    /// Receives the percentage of a transfer.
    /// </summary>
    public interface IBoxProgress<in T>
    {
        event ProgressChangedEventHandler ProgressChangedHandler;

        void Report(T value);
    }
}
