using System.Net;

namespace Box.FileSharing.Providers.V2
{
    public class V2ClientInfo : IV2ClientInfo
    {
        public V2ClientInfo(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }
        public virtual IWebProxy Proxy { get; set; }
        public string UserAgent { get; set; }
    }

    /// <summary>
    /// Upload client of the v2 API, acting with the given access token.
    /// </summary>
    public class BoxV2UploadClient : UploadClient
    {
        private readonly string _accessToken;

        public BoxV2UploadClient(string accessToken)
        {
            _accessToken = accessToken;
        }
    }

    /// <summary>
    /// Base of the answers to authorization requests.
    /// </summary>
    public abstract class Response
    {
    }

    public enum AuthorizationErrorCode
    {
    }
}
