/*
 * Decides whether an executable carries an Authenticode signature from one particular
 * organization. Native crypto calls pull the signed message embedded in the file, and its raw
 * bytes are decoded and checked as CMS. The file's own hash is then verified separately, and
 * finally the signers are scanned for a countersigned one whose certificate subject names the
 * expected organization. Any failure along the way, including native errors raised as exceptions,
 * yields false.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace cyredex
{
    static class CheckAuthentiCode
    {
        /// <summary>
        /// The check is a plain substring test on the quoted O= organization component, and a null
        /// subject is rejected first because Contains would throw on it.
        /// </summary>
        private static bool subjectIsPPP(string subject)
        {
            if (subject == null) return false;
            string id = "O=" + '"' + "Example Vendor Corp." + '"'; // must be some identity
            return subject.Contains(id);
        }
        
        internal static bool isExeSignedByPPP(string filename)
        {
            /********
            use http://support.microsoft.com/kb/323809
            ******/
            try
            {
                IntPtr cert_context = IntPtr.Zero, store_handle = IntPtr.Zero, message = IntPtr.Zero;
                int encoding;
                int content_type;
                int format_type;
                // This asks Windows to open the file as any signed content type. Of the native
                // handles filled in, only message is used below.
                if (!WinCrypt.CryptQueryObject(
                       WinCrypt.CERT_QUERY_OBJECT_FILE,
                       Marshal.StringToHGlobalUni(filename),
                       WinCrypt.CERT_QUERY_CONTENT_FLAG_ALL,
                       WinCrypt.CERT_QUERY_FORMAT_FLAG_ALL,
                       0,
                       out encoding,
                       out content_type,
                       out format_type,
                       ref store_handle,
                       ref message,
                       ref cert_context))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                int pcbData = 0;


                // The first call passes a null buffer, so it only reports the byte count needed in
                // pcbData, which sizes the array for the second call with the same parameter.
                if (!WinCrypt.CryptMsgGetParam(
                             message,
                             29,
                             0,
                             IntPtr.Zero,
                             ref pcbData))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }


                Byte[] pbData = new Byte[pcbData];

                if (!WinCrypt.CryptMsgGetParam(
                        message,
                        29,
                        0,
                        pbData,
                        ref pcbData))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                SignedCms signedCms = new SignedCms();

                signedCms.Decode(pbData);
                try
                {
                    // Passing false checks the signer certificates as well as the signature
                    // itself, and any failure throws and is turned into false.
                    signedCms.CheckSignature(false);
                }
                catch (Exception)
                {
                    return false;
                }
                // CheckSignature does not look at the file itself: its hash must match the signed
                // digest.
                if (!WinCrypt.isFileTrusted(filename))
                    return false;
                // Only signers carrying a countersignature attribute count, yet the subject tested
                // is the primary signer's certificate, not the countersigner's. The first match
                // returns true.
                foreach (SignerInfo signerInfo in signedCms.SignerInfos)
                {

                    foreach (CryptographicAttributeObject attribute in signerInfo.UnsignedAttributes)
                    {


                        if (attribute.Oid.Value == WinCrypt.szOID_RSA_counterSign)
                        {
                            if (subjectIsPPP(signerInfo.Certificate.Subject)) return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // This is reached when no signer qualifies or when any step threw, because the outer
            // catch swallows every exception.
            return false;

        }
    }
}
