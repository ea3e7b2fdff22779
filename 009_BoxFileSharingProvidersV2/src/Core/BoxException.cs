using System;
using System.Net;
using Newtonsoft.Json;
using Box.FileSharing.Providers.V2;

namespace Box.FileSharing
{
    /// <summary>
    /// A failed call: the HTTP status and, as Message, the body the service answered with.
    /// </summary>
    public class BoxException : Exception
    {
        public BoxException()
        {
        }

        public BoxException(string message) : base(message)
        {
        }

        public BoxException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// The error object read from Message; empty when Message is not one.
        /// </summary>
        public BoxError BoxExceptionObject
        {
            get
            {
                try
                {
                    return new BoxJsonDeserializer(NullValueHandling.Ignore).Deserialize<BoxError>(Message) ?? new BoxError();
                }
                catch (JsonException)
                {
                    return new BoxError();
                }
            }
        }
    }

    /// <summary>
    /// The service's error body: {type: "error", status, code, message}.
    /// </summary>
    public class BoxError
    {
        public string Code { get; set; }
    }
}
