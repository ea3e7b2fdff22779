/*
 * Picks a proxy for each request URL from the current user's Internet Explorer settings. When
 * those settings name an auto-config script, WinHTTP evaluates it for the destination and the
 * first proxy it returns is used. Otherwise, or when the script returns none, the system proxy is
 * used, and EmptyWebProxy sends requests direct if that is null. The settings are read once in the
 * constructor, so later changes are not seen.
 */
using System;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Box.Backstage.Net
{
    internal sealed class AutoProxy : IWebProxy
    {
        #region Fields
        [NonSerialized]
        private ICredentials m_credentials;
        #endregion Fields

        #region Constructors
        public AutoProxy()
        {
            m_credentials = CredentialCache.DefaultNetworkCredentials;
            ProxyConfig = WinHttpUtils.GetCurrentUserIEProxyConfig();
        }
        #endregion Constructors

        #region Properties
        public ICredentials Credentials
        {
            get { return m_credentials; }
            set { m_credentials = value; }
        }

        private IEProxyConfig ProxyConfig { get; set; }
        #endregion Properties

        #region Methods
        public Uri GetProxy(Uri destination)
        {
            return GetWebProxy(destination).GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return GetWebProxy(host).IsBypassed(host);
        }

        private static string GetFirstProxy(string proxyListString)
        {
            string retVal = proxyListString;
            // Splits on semicolons and spaces and keeps the first entry, e.g. "p1:8080;p2:8080"
            // gives "p1:8080"; with no separator the whole string is the only entry.
            string[] split = proxyListString.Split(new [] { ';', ' ' });

            if (split.Length > 0)
            {
                retVal = split[0];
            }

            return retVal;
        }

        private IWebProxy GetWebProxy(Uri destination)
        {
            if (ProxyConfig != null)
            {
                // Only an auto-config URL triggers the WinHTTP lookup; auto-detect alone falls
                // through to the system proxy.
                if (!string.IsNullOrEmpty(ProxyConfig.AutoConfigUrl))
                {
                    IWebProxy proxy = GetWebProxyAuto(destination);
                    if (proxy != null)
                    {
                        return proxy;
                    }
                }
            }

            return WebRequest.GetSystemWebProxy() ?? new EmptyWebProxy();
        }

        private IWebProxy GetWebProxyAuto(Uri destination)
        {
            WebProxy proxy = null;
            string proxyList = null;
            SafeInternetHandle session = null;

            try
            {
                // A new WinHTTP session is opened for every lookup and closed in finally, even if
                // reading the proxies throws.
                session = UnsafeNclNativeMethods.WinHttp.WinHttpOpen(null, UnsafeNclNativeMethods.WinHttp.AccessType.DefaultProxy, null, null, 0);

                if (session != null && !session.IsInvalid)
                {
                    WinHttpUtils.GetProxies(session, destination.ToString(), ProxyConfig.AutoDetect, ProxyConfig.AutoConfigUrl, out proxyList);
                }
            }
            finally
            {
                if (session != null && !session.IsInvalid)
                {
                    session.Close();
                }
            }

            // A null or empty list, such as from a failed lookup, yields null so that GetWebProxy
            // falls back.
            if (!string.IsNullOrEmpty(proxyList))
            {
                proxy = new WebProxy(GetFirstProxy(proxyList));
            }

            return proxy;
        }
        #endregion Methods
    }

    internal sealed class EmptyWebProxy : IWebProxy
    {
        [NonSerialized]
        private ICredentials m_credentials;

        public ICredentials Credentials
        {
            get { return m_credentials; }
            set { m_credentials = value; }
        }

        public Uri GetProxy(Uri destination)
        {
            // Returning the destination itself and reporting every host as bypassed makes each
            // request go direct.
            return destination;
        }

        public bool IsBypassed(Uri host)
        {
            return true;
        }
    }
}
