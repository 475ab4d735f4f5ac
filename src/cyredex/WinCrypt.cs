/*
 * Declares the crypt32 calls for reading the Authenticode signature embedded in a file and wraps
 * wintrust's WinVerifyTrust in isFileTrusted. isFileTrusted copies a WINTRUST_FILE_INFO for the
 * path into unmanaged memory and points a WINTRUST_DATA at it. It then asks for the generic
 * Authenticode verify action with no UI and frees the unmanaged copy in every case. Only a zero
 * return counts as trusted.
 */
using System;
using System.Runtime.InteropServices;

namespace cyredex
{
    /// <summary>
    /// crypt32 declarations used to read the Authenticode signature of a file, and wintrust's check
    /// of that signature against the file. Where crypt32 or wintrust is missing the call fails, and
    /// the file counts as not signed.
    /// </summary>
    static class WinCrypt
    {
        /// <summary>
        /// Flags for CryptQueryObject: the object is a file, and any content type or format is
        /// accepted.
        /// </summary>
        internal const int CERT_QUERY_OBJECT_FILE = 0x00000001;
        internal const int CERT_QUERY_CONTENT_FLAG_ALL = 0x00003ffe;
        internal const int CERT_QUERY_FORMAT_FLAG_ALL = 0x0000000e;
        /// <summary>
        /// The PKCS #9 countersignature attribute OID.
        /// </summary>
        internal const string szOID_RSA_counterSign = "1.2.840.113549.1.9.6";

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject, int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags, int dwFlags, out int pdwMsgAndCertEncodingType, out int pdwContentType,
            out int pdwFormatType, ref IntPtr phCertStore, ref IntPtr phMsg, ref IntPtr ppvContext);

        /// <summary>
        /// The IntPtr overload lets a caller pass IntPtr.Zero to learn the needed size in pcbData.
        /// The byte[] overload, marshalled in and out, then receives the data.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, IntPtr pvData, ref int pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] pvData, ref int pcbData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// No dialog is shown during verification.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Tells wintrust that the union member pFile holds a WINTRUST_FILE_INFO.
        /// </summary>
        private const uint WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Field order must match the native struct. Unicode marshals the path as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            internal uint cbStruct;
            internal string pcwszFilePath;
            internal IntPtr hFile;
            internal IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Members left unset stay zero, which means no revocation checks, the default state action
        /// and no provider flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            internal uint cbStruct;
            internal IntPtr pPolicyCallbackData;
            internal IntPtr pSIPClientData;
            internal uint dwUIChoice;
            internal uint fdwRevocationChecks;
            internal uint dwUnionChoice;
            internal IntPtr pFile;
            internal uint dwStateAction;
            internal IntPtr hWVTStateData;
            internal IntPtr pwszURLReference;
            internal uint dwProvFlags;
            internal uint dwUIContext;
        }

        /// <summary>
        /// LPStruct passes the Guid as a pointer to a GUID, as the native signature expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True when the file's Authenticode signature is valid: its hash matches the signed digest
        /// and the signer's certificate chains to a trusted root.
        /// </summary>
        internal static bool isFileTrusted(string filename)
        {
            // cbStruct carries the marshalled size, which wintrust checks against the struct it
            // expects.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filename };
            // Unmanaged memory is needed because WINTRUST_DATA holds a raw pointer to the file
            // info.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = pFile };
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated.
                // FreeHGlobal alone would leak it.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
