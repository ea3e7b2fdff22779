/*
 * Chooses a proxy for a WebClient request. It uses the proxy returned by the WinINET
 * auto-configuration script for the target URL, with the WinINET bypass list applied. When there
 * is no such script or anything fails, it uses the system proxy. The chosen proxy gets the default
 * network credentials of the running account.
 */
namespace UpgradeService
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    public class ProxyConfiguration
    {
        /// <summary>
        /// Setting Expect100Continue is process-wide, so it changes every later request going
        /// through ServicePointManager, not just this client. GetWebProxySettings returns null only
        /// after an exception, and then the system proxy is used here.
        /// </summary>
        public static void SetProxy(WebClient webClient, string url)
        {
            IWebProxy proxySettings = GetWebProxySettings(url);

            ServicePointManager.Expect100Continue = false;

            webClient.Proxy = proxySettings ?? WebRequest.GetSystemWebProxy();

            if (webClient.Proxy != null)
            {
                webClient.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Gets the proxy configuration for the given URL
        /// </summary>
        /// <returns>The proxy configuration</returns>
        public static IWebProxy GetWebProxySettings(string url)
        {
            IWebProxy ret = null;

            try
            {
                WebProxy proxy = null;

                // Get the WinINET proxy configuration
                bool autoDetect;
                string autoConfigUrl;
                string proxyServer;
                string proxyBypass;
                int errorCode = 0;

                bool found = WinINETProxyInfo.GetProxyConfig(out autoDetect, out autoConfigUrl, out proxyServer, out proxyBypass, out errorCode);
                
                // Only a configured auto-config URL leads to a custom proxy; a static proxy server
                // setting alone leaves proxy null, so the system proxy is used.
                if (found && !string.IsNullOrEmpty(autoConfigUrl))
                {
                    // PAC/auto proxy configuration
                    if (WinINETProxyInfo.GetDynamicProxy(autoDetect, autoConfigUrl, url, out proxyServer, out errorCode))
                    {
                        string address = proxyServer;
                        if (!string.IsNullOrEmpty(proxyServer))
                        {
                            // A script result can list several proxies, as in "p1:8080; p2:8080";
                            // only the first, "p1:8080", is used.
                            string[] addr = proxyServer.Split(new char[] { ';', ' ' });
                            if (addr.Length > 0)
                            {
                                address = addr[0];
                            }
                        }

                        proxy = new WebProxy(address);
                    }
                }

                // Bypass entries are applied only to the proxy built from the script result.
                if (found && !string.IsNullOrEmpty(proxyBypass) && proxy != null)
                {
                    var addlBypass = new List<string>();

                    // Bypass proxy can contain different values separated by either space or semi-colon
                    foreach (string s in proxyBypass.Split(new char[] { ';', ' ' }))
                    {
                        string bypass = s.Trim().ToLower();
                        // Both forms mean bypass for local names and map to BypassProxyOnLocal;
                        // other entries are trimmed, lower-cased and added with a leading
                        // semicolon.
                        if (bypass == "*.local" || bypass == "<local>")
                        {
                            proxy.BypassProxyOnLocal = true;
                        }
                        else
                        {
                            addlBypass.Add(";" + bypass);
                        }
                    }

                    if (addlBypass.Count > 0)
                    {
                        proxy.BypassList = addlBypass.ToArray();
                    }
                }

                // Fall back to the system proxy
                ret = proxy ?? WebRequest.GetSystemWebProxy();
            }
            // Swallow exception if we can't get the default proxy settings.
            catch
            {
            }
            return ret;
        }
    }
}
