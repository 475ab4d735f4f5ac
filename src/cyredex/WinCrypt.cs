using System;
using System.Runtime.InteropServices;

namespace cyredex
{
    /// <summary>
    /// crypt32 declarations used to read the Authenticode signature of a file. Where crypt32 is
    /// missing the call fails, and the file counts as not signed.
    /// </summary>
    static class WinCrypt
    {
        internal const int CERT_QUERY_OBJECT_FILE = 0x00000001;
        internal const int CERT_QUERY_CONTENT_FLAG_ALL = 0x00003ffe;
        internal const int CERT_QUERY_FORMAT_FLAG_ALL = 0x0000000e;
        internal const string szOID_RSA_counterSign = "1.2.840.113549.1.9.6";

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject, int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags, int dwFlags, out int pdwMsgAndCertEncodingType, out int pdwContentType,
            out int pdwFormatType, ref IntPtr phCertStore, ref IntPtr phMsg, ref IntPtr ppvContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, IntPtr pvData, ref int pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] pvData, ref int pcbData);
    }
}
