/*
 * Wraps WinHTTP through P/Invoke to find out which proxy to use. GetProxyConfig copies the current
 * user's Internet Explorer proxy settings. GetDynamicProxy takes the same kind of autoDetect and
 * autoConfigUrl values and has WinHTTP resolve a proxy for one URL through DHCP/DNS
 * auto-detection, a PAC script, or both. The private structs mirror the native layouts field for
 * field. Both methods report native failures through a Win32 error code out parameter and log
 * managed exceptions instead of throwing them.
 */
using System;
using System.Runtime.InteropServices;
/// <summary>
/// C# Structures to retrieve the IE Proxy Configuration of the currently logged in user
/// </summary>
namespace UpgradeService
{
    public class WinINETProxyInfo
    {
        #region Constants
        /// <summary>
        /// The AUTOPROXY values go into dwFlags and the AUTO_DETECT_TYPE values go into
        /// dwAutoDetectFlags, which is why two constants share the value 1.
        /// </summary>
        private const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;
        private const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
        private const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        private const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        private const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;
        #endregion
        #region Structures
        /// <summary>
        /// Filled in by WinHttpGetIEProxyConfigForCurrentUser; field order and types must match the
        /// native struct exactly, because sequential layout maps the fields by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            /// <summary>
            /// Specifies TRUE if the Local Area Network (LAN) is (at least partly) configured to
            /// use an automatic configuration script. The auto-configuration script URL will be
            /// returned in the pwszAutoConfigUrl member.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)] public readonly bool AutoDetect;
            [MarshalAs(UnmanagedType.LPWStr)] public readonly string AutoConfigUrl;
            [MarshalAs(UnmanagedType.LPWStr)] public readonly string Proxy;
            [MarshalAs(UnmanagedType.LPWStr)] public readonly string ProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            /// <summary>
            /// Only lpszProxy is read back, but the other fields must still exist so that the proxy
            /// string sits at the right offset.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)] private readonly int dwAccessType;
            public readonly string lpszProxy;
            private readonly string lpszProxyBypass;
        }

        /// <summary>
        /// dwFlags selects the discovery methods; the reserved pointer and integer are never set
        /// but keep the layout aligned with the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)] public int dwFlags;
            [MarshalAs(UnmanagedType.U4)] public int dwAutoDetectFlags;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszAutoConfigUrl;
            private readonly IntPtr lpvReserved;
            [MarshalAs(UnmanagedType.U4)] private readonly int dwReserved;
            public bool fAutoLoginIfChallenged;
        }
        #endregion

        // WinHTTP constant
        private static readonly IntPtr WINHTTP_NO_PROXY_NAME = System.IntPtr.Zero;
        private static readonly IntPtr WINHTTP_NO_PROXY_BYPASS = System.IntPtr.Zero;

        #region WINAPI Imports
        /// <summary>
        /// SetLastError = true makes the marshaler save the native error, so
        /// Marshal.GetLastWin32Error can report it after a false return.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpGetProxyForUrl(IntPtr  http, string url, ref WINHTTP_AUTOPROXY_OPTIONS options, ref WINHTTP_PROXY_INFO info);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WinHttpOpen(string lpszAgent, [MarshalAs(UnmanagedType.U4)] int dwAccessType, IntPtr lpszProxy, IntPtr lpszProxyBypass, [MarshalAs(UnmanagedType.U4)] int dwFlags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpCloseHandle(IntPtr hInternet);
        #endregion

        /// <summary>
        /// Every out parameter gets a default first, so a failed call or an exception leaves the
        /// caller with false and empty strings. errorCode is set from the native error only when
        /// the WinHTTP call itself returns false and stays 0 after an exception.
        /// </summary>
        public static bool GetProxyConfig(out bool autoDetect, out string autoConfigUrl, out string proxy, out string proxyBypass, out int errorCode)
        {
            bool res = false;
            autoDetect = false;
            autoConfigUrl = string.Empty;
            proxy = string.Empty;
            proxyBypass = string.Empty;
            errorCode = 0;

            try
            {
                var ieProxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();

                if (WinHttpGetIEProxyConfigForCurrentUser(ref ieProxyConfig))
                {
                    autoDetect = ieProxyConfig.AutoDetect;
                    autoConfigUrl = ieProxyConfig.AutoConfigUrl;
                    proxy = ieProxyConfig.Proxy;
                    proxyBypass = ieProxyConfig.ProxyBypass;
                    res = true;
                }
                else
                {
                    errorCode = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            return res;
        }

        public static bool GetDynamicProxy(bool autoDetect, string autoConfigUrl, string url, out string proxy, out int errorCode)
        {
            bool res = false;
            proxy = string.Empty;
            errorCode = 0;
            const string AgentUserName = "Box for Office";

            // Flags 0 opens a synchronous session with the default proxy access type; the finally
            // block closes the handle whatever the outcome.
            IntPtr hInternet = WinHttpOpen(AgentUserName,
                WINHTTP_ACCESS_TYPE_DEFAULT_PROXY,
                WINHTTP_NO_PROXY_NAME,
                WINHTTP_NO_PROXY_BYPASS,
                0);

            try
            {
                // fAutoLoginIfChallenged lets WinHTTP send the process's credentials when the
                // server hosting the PAC file asks for authentication.
                var autoProxyOptions = new WINHTTP_AUTOPROXY_OPTIONS
                {
                    dwFlags = 0,
                    dwAutoDetectFlags = 0,
                    fAutoLoginIfChallenged = true
                };

                // For example, autoDetect true and a non-empty autoConfigUrl give dwFlags 1 | 2 =
                // 3 and dwAutoDetectFlags 1 | 2 = 3, so both auto-detection methods and the given
                // script are enabled.
                if (autoDetect)
                {
                    autoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_AUTO_DETECT;
                    autoProxyOptions.dwAutoDetectFlags = WINHTTP_AUTO_DETECT_TYPE_DHCP |
                                                         WINHTTP_AUTO_DETECT_TYPE_DNS_A;
                }
                if (!string.IsNullOrEmpty(autoConfigUrl))
                {
                    autoProxyOptions.lpszAutoConfigUrl = autoConfigUrl;
                    autoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_CONFIG_URL;
                }

                var proxyInfo = new WINHTTP_PROXY_INFO();
                res = WinHttpGetProxyForUrl(hInternet, url, ref autoProxyOptions, ref proxyInfo);

                if (res)
                {
                    // lpszProxy holds the proxy that WinHTTP chose for url; the bypass list it
                    // returns is not passed on to the caller.
                    proxy = proxyInfo.lpszProxy;
                }
                else
                {
                    errorCode = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception ex)
            {
                // An exception during marshaling or the call forces a false result, and errorCode
                // keeps its default of 0 in that case.
                res = false;
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            finally
            {
                WinHttpCloseHandle(hInternet);
            }

            return res;
        }
    }
}
