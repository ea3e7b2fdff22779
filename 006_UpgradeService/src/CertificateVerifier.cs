/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust twice on the same
 * WINTRUST_DATA. The first call verifies; the second uses the close action to release the state
 * the first call left in hWVTStateData. The file path is marshalled into a WINTRUST_FILE_INFO in
 * unmanaged memory, because WINTRUST_DATA refers to it by pointer. That memory is released in
 * finally on every path.
 */
using System;
using System.Runtime.InteropServices;
using UpgradeService;

namespace WinVerifyTrustHelper
{
    /// <summary>
    /// Checks a file's embedded Authenticode signature with wintrust's WinVerifyTrust
    /// (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI). Where wintrust is absent the file is refused.
    /// </summary>
    public static class CertificateVerifier
    {
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and sizes match the native structure; cbStruct tells wintrust how large the
        /// caller's version of it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust reports the file's embedded signature as trusted.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = fileName
            };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            // StructureToPtr copies the struct and makes a native copy of the path string, which
            // DestroyStructure later frees.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG
            };
            try
            {
                int result = WinVerifyTrust(InvalidHandleValue, WintrustActionGenericVerifyV2, ref data);
                // The close call runs whatever the verdict was, and its own result is ignored;
                // only the first result decides.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(InvalidHandleValue, WintrustActionGenericVerifyV2, ref data);
                // Zero is success; any other value, as for an unsigned, untrusted or missing file,
                // yields false.
                return result == 0;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Logging.Log("wintrust is not available, the signature of " + fileName + " cannot be verified", Logging.LogLevel.Err);
                return false;
            }
            finally
            {
                // DestroyStructure frees the native path string, and must come before FreeHGlobal,
                // which releases the block holding that string's pointer.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
