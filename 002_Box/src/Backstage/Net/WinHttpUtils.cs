/*
 * Calls WinHTTP to read the current user's Internet Explorer proxy settings and to evaluate
 * auto-proxy discovery for a single URL. Each returned native string is copied into a managed
 * string, and the native memory is freed in a finally block.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using Box.FileSharing;
using Microsoft.Win32;

namespace Box.Backstage.Net
{
    internal static class WinHttpUtils
    {
        #region Methods
        internal static IEProxyConfig GetCurrentUserIEProxyConfig()
        {
            UnsafeNclNativeMethods.WinHttp.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig = new UnsafeNclNativeMethods.WinHttp.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();

            // Marks the try/finally as a constrained execution region, so the frees below are
            // prepared up front and run even under resource failures.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                if (UnsafeNclNativeMethods.WinHttp.WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig))
                {
                    return new IEProxyConfig
                    {
                        Proxy = Marshal.PtrToStringUni(proxyConfig.Proxy),
                        ProxyBypass = Marshal.PtrToStringUni(proxyConfig.ProxyBypass),
                        AutoConfigUrl = Marshal.PtrToStringUni(proxyConfig.AutoConfigUrl),
                        AutoDetect = proxyConfig.AutoDetect
                    };
                }
            }
            finally
            {
                // Runs on success and failure alike, after the strings were copied, so the native
                // buffers returned by WinHTTP are not leaked.
                Marshal.FreeHGlobal(proxyConfig.Proxy);
                Marshal.FreeHGlobal(proxyConfig.ProxyBypass);
                Marshal.FreeHGlobal(proxyConfig.AutoConfigUrl);
            }

            // A failed WinHTTP call yields null, which AutoProxy treats as having no IE settings.
            return null;
        }

        internal static void GetProxies(SafeInternetHandle session, string destination, bool autoDetect, string autoConfigUrl, out string proxyListString)
        {
            proxyListString = null;

            UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions = new UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS();

            // Lets WinHTTP send the user's credentials if fetching the auto-config script asks for
            // authentication.
            autoProxyOptions.AutoLogonIfChallenged = true;

            if (autoDetect)
            {
                autoProxyOptions.Flags |= UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoDetect;
                // Auto-detect looks for the script through DHCP and DNS; this flag and the URL
                // flag can both be set at once.
                autoProxyOptions.AutoDetectFlags = UnsafeNclNativeMethods.WinHttp.AutoDetectType.Dhcp | UnsafeNclNativeMethods.WinHttp.AutoDetectType.DnsA;
            }

            if (!string.IsNullOrEmpty(autoConfigUrl))
            {
                autoProxyOptions.AutoConfigUrl = autoConfigUrl;
                autoProxyOptions.Flags |= UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoProxyConfigUrl;
            }

            // The success flag is dropped; on failure proxyListString stays null, which AutoProxy
            // reads as no proxy.
            WinHttpGetProxyForUrl(session, destination, ref autoProxyOptions, out proxyListString);
        }

        private static bool WinHttpGetProxyForUrl(SafeInternetHandle session, string destination, ref UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out string proxyListString)
        {
            proxyListString = null;

            bool ret = false;
            UnsafeNclNativeMethods.WinHttp.WINHTTP_PROXY_INFO proxyInfo = new UnsafeNclNativeMethods.WinHttp.WINHTTP_PROXY_INFO();

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                ret = UnsafeNclNativeMethods.WinHttp.WinHttpGetProxyForUrl(session, destination, ref autoProxyOptions, out proxyInfo);

                if (ret)
                {
                    // Only the proxy list is copied out; the bypass list is freed unread.
                    proxyListString = Marshal.PtrToStringUni(proxyInfo.Proxy);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(proxyInfo.Proxy);
                Marshal.FreeHGlobal(proxyInfo.ProxyBypass);
            }

            return ret;
        }
        #endregion Methods
    }
}
