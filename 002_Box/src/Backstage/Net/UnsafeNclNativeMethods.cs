/*
 * Declares the WinHTTP entry points and marshalled structures used to find which proxy applies.
 * The current user's settings come from WinHttpGetIEProxyConfigForCurrentUser. Resolving a proxy
 * for a given URL needs a session from WinHttpOpen, whose handle is passed with the auto-proxy
 * options to WinHttpGetProxyForUrl. String results in both output structures come back as native
 * pointers, not managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Box.Backstage.Net
{
    /// <summary>
    /// The WinHTTP functions and structures used to read the proxy settings.
    /// </summary>
    internal static class UnsafeNclNativeMethods
    {
        internal static class WinHttp
        {
            /// <summary>
            /// Values follow WinHTTP's access-type constants and must match the native numbers
            /// exactly, since the enum crosses into native code as an int.
            /// </summary>
            internal enum AccessType
            {
                DefaultProxy = 0,
                NoProxy = 1,
                NamedProxy = 3
            }

            [Flags]
            internal enum AutoProxyFlags
            {
                AutoDetect = 0x00000001,
                AutoProxyConfigUrl = 0x00000002
            }

            [Flags]
            internal enum AutoDetectType
            {
                Dhcp = 0x00000001,
                DnsA = 0x00000002
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
            {
                /// <summary>
                /// A C# bool in a struct marshals as a 4-byte Win32 BOOL by default, which keeps
                /// this field at the native size.
                /// </summary>
                public bool AutoDetect;
                /// <summary>
                /// Kept as IntPtr so the marshaller does not convert them; read them with
                /// Marshal.PtrToStringUni, where a zero pointer means no value.
                /// </summary>
                public IntPtr AutoConfigUrl;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_AUTOPROXY_OPTIONS
            {
                public AutoProxyFlags Flags;
                public AutoDetectType AutoDetectFlags;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string AutoConfigUrl;
                /// <summary>
                /// Reserved fields exist only to keep the native layout and stay zero.
                /// </summary>
                private IntPtr lpvReserved;
                private int dwReserved;
                public bool AutoLogonIfChallenged;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_PROXY_INFO
            {
                public AccessType AccessType;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern SafeInternetHandle WinHttpOpen(string userAgent, AccessType accessType, string proxyName, string proxyBypass, int flags);

            [DllImport("winhttp.dll", SetLastError = true)]
            internal static extern bool WinHttpCloseHandle(IntPtr httpSession);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig);

            /// <summary>
            /// Returns false on failure; because SetLastError is true, the cause can be read with
            /// Marshal.GetLastWin32Error straight after the call.
            /// </summary>
            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool WinHttpGetProxyForUrl(SafeInternetHandle session, string url, ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out WINHTTP_PROXY_INFO proxyInfo);
        }
    }
}
