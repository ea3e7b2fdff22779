using System;
using System.Runtime.InteropServices;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// Provides utilities to interface with WinINet APIs.
    /// </summary>
    static class WinINetUtils
    {
        /// <summary>
        /// This generic option instructs the client to terminate cookies and visited URLs that have been created by 
        /// Internet Explorer during the session.  (A session is defined as an instance of Internet Explorer.)
        /// </summary>
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the failure cause after the call.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);


        /// <summary>
        /// Cleanup the Browser session
        /// </summary>
        internal static void EndBrowserSession()
        {
            // A null handle with no buffer applies the option to the process-wide WinINet session
            // rather than to one connection. The returned bool is not read.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }
    }

}
