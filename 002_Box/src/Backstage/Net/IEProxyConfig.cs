/*
 * Managed copy of the current user's IE proxy settings from WinHTTP.
 */
namespace Box.Backstage.Net
{
    internal sealed class IEProxyConfig
    {
        public bool AutoDetect;
        public string AutoConfigUrl;
        public string Proxy;
        public string ProxyBypass;
    }
}
