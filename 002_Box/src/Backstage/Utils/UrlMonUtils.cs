using System.Runtime.InteropServices;
using System.Text;
using static Box.GlobalLibrary.Logging;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// Provides utilities to interface with UrlMon APIs.
    /// </summary>
    internal static class UrlMonUtils
    {
        // UrlMon is the library that manages the IExplorer session
        private const string DLL = "urlmon.dll";
        private const uint S_OK = 0;

        /// <summary>
        /// This URLMON option allows the caller of UrlMkGetSessionOption() to get the "pristine" User-Agent string 
        /// that this user agent would send in the next outgoing HTTP request.
        /// A "pristine" User-Agent string has not been computed using the OnBeforeNavigate2() event.
        /// </summary>
        private const int URLMON_OPTION_USERAGENT = 0x10000001;

        /// <summary>
        /// This URLMON option causes the next time that the User-Agent is computed to recompute it using the 
        /// OnBeforeNavigate2() event.
        /// </summary>
        private const int URLMON_OPTION_USERAGENT_REFRESH = 0x10000002;

        /// <summary>
        /// Sets session-level UrlMon APRO PInvokes to override local options
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint UrlMkSetSessionOption(
            [In][MarshalAs(UnmanagedType.U4)] uint dwOption,
            [In][MarshalAs(UnmanagedType.LPStr)] string pBuffer,
            [In][MarshalAs(UnmanagedType.U4)] uint dwBufferLength,
            [In][MarshalAs(UnmanagedType.U4)] uint dwReserved);

        /// <summary>
        /// Gets the session-level UrlMon APRO PInvoke for the UA string
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern uint UrlMkGetSessionOption(
            [In][MarshalAs(UnmanagedType.U4)] uint dwOption,
            [Out] StringBuilder pBuffer,
            [In][MarshalAs(UnmanagedType.U4)] uint dwBufferLength,
            [In][Out][MarshalAs(UnmanagedType.U4)] ref uint pdwBufferLengthOut,
            [In][MarshalAs(UnmanagedType.U4)] uint dwReserved);

        /// <summary>
        /// Retrieves the User Agent from the UrlMon session-specific options
        /// </summary>
        internal static string GetUserAgent()
        {
            // First call is a cheap call to get the buffer size back
            uint bufferLength = 0;
            // A null buffer with zero length only asks for the required size. A failure here is
            // just logged, and bufferLength is still used below.
            uint hr = UrlMkGetSessionOption(URLMON_OPTION_USERAGENT, null, 0, ref bufferLength, 0);

            if (hr != S_OK)
            {
                int lastError = Marshal.GetLastWin32Error();
                LogInfo($"PInvoke to UrlMkGetSessionOption(URLMON_OPTION_USERAGENT) failed. HResult: {hr} Error : {lastError} Buffer lenght: {bufferLength}");
            }

            // Second call is to get the actual User Agent string
            if (bufferLength > 0)
            {
                // Capacity is the reported length plus 4, and one less than the capacity is passed
                // as the buffer size, leaving room for the terminating null. For example, a
                // reported 120 gives capacity 124, and 123 is passed.
                var sb = new StringBuilder((int)bufferLength + 4);
                hr = UrlMkGetSessionOption(URLMON_OPTION_USERAGENT, sb, (uint)(sb.Capacity - 1), ref bufferLength, 0);

                if (hr != S_OK)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    LogInfo($"PInvoke to UrlMkGetSessionOption(URLMON_OPTION_USERAGENT) failed. HResult: {hr} Error : {lastError} Buffer lenght: {bufferLength}");
                }

                // Whatever the buffer holds is returned even when the second call did not return
                // S_OK. The failure is only logged.
                return sb.ToString();
            }

            // A zero reported size yields an empty string rather than null.
            return string.Empty;
        }

        /// <summary>
        /// Sets the User Agent in the UrlMon session-specific options
        /// </summary>
        internal static void SetUserAgent(string userAgent)
        {
            // A null or empty agent leaves the session untouched. The length passed is the
            // character count, and because marshaling is ANSI with ThrowOnUnmappableChar, a
            // character with no ANSI mapping throws instead of being replaced.
            if (!string.IsNullOrEmpty(userAgent))
            {
                // First call is to refresh to clear the pristine User Agent string
                uint hr = UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH, null, 0, 0);

                // The refresh must succeed before the new agent is set, so a failed refresh ends
                // the method without touching the current agent.
                if (hr != S_OK)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    LogInfo($"PInvoke to UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH) failed. HResult: {hr} Error : {lastError}");
                    // There is no point in trying to set User Agent if the refresh failed.
                    return;
                }

                // Second call is to set the local User Agent string
                hr = UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, userAgent, (uint)userAgent.Length, 0);

                if (hr != S_OK)
                {
                    int lastError = Marshal.GetLastWin32Error();
                }
            }
        }


    }

}
