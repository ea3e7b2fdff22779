/*
 * Wraps a WinHTTP handle so it is closed with WinHttpCloseHandle on release; zero and -1 count as
 * invalid and are never closed.
 */
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace Box.Backstage.Net
{
    internal sealed class SafeInternetHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeInternetHandle()
            : base(true)
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return UnsafeNclNativeMethods.WinHttp.WinHttpCloseHandle(handle);
        }
    }
}
