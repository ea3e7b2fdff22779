/*
 * Builds a RestSharp client for a URL, applying the caller's proxy and user agent and registering
 * a JSON deserializer that ignores null values.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Box.FileSharing.Providers.V2
{
    public class RestClientFactory : IRestClientFactory
    {
        public IRestClient CreateRestClient(string url, IV2ClientInfo client_info)
        {
            var rc =
                new RestClient(url)
                    {
                        Proxy = client_info.Proxy
                    };
            // A null user agent keeps the client's default instead of clearing it.
            rc.UserAgent = client_info.UserAgent ?? rc.UserAgent;
            rc.AddHandler("application/json", new BoxJsonDeserializer(NullValueHandling.Ignore));
            return rc;
        }
    }
}
