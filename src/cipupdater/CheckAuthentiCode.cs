/*
 * Decides whether an executable carries an embedded signature from one fixed organization. The
 * file's signed message is read through Crypto API calls and decoded as CMS, and the platform
 * trust check must pass. Then some signer needs a counter-signature attribute and a certificate
 * subject naming that organization.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using WinCrypt = cyredex.WinCrypt;

namespace cipupdater
{
internal static class CheckAuthentiCode
{
	/// <summary>
	/// Substring test on the subject for the quoted O= organization value; a null subject gives
	/// false.
	/// </summary>
	private static bool subjectIsZENDENIA(string subject)
	{
		if (subject == null) return false;

		var comparation = "O=" + '\"' + "GalriNex, Inc." + '\"';

		return (subject.Contains(comparation));
	}

	internal static bool isExeSignedByZENDENIA(string filename)
	{
		var hStore = IntPtr.Zero;
		var hMsg = IntPtr.Zero;
		var pvContext = IntPtr.Zero;

		// Get message handle and store handle from the signed file.
		var retval = WinCrypt.CryptQueryObject(WinCrypt.CERT_QUERY_OBJECT_FILE, Marshal.StringToHGlobalUni(filename),
			WinCrypt.CERT_QUERY_CONTENT_FLAG_ALL, WinCrypt.CERT_QUERY_FORMAT_FLAG_ALL, 0, out _, out _, out _, ref hStore, ref hMsg, ref pvContext);

		// Any Crypto API failure, such as a file with no embedded signature, throws Win32Exception
		// instead of returning false.
		if (!retval)
			throw new Win32Exception(Marshal.GetLastWin32Error());

		// Get the size of the encoded message
		var signerInfoCount = 0;
		if (!WinCrypt.CryptMsgGetParam(hMsg, 29, 0, IntPtr.Zero, ref signerInfoCount))
			throw new Win32Exception(Marshal.GetLastWin32Error());

		var pszHash = new byte[signerInfoCount];
		if (!WinCrypt.CryptMsgGetParam(hMsg, 29, 0, pszHash, ref signerInfoCount))
			throw new Win32Exception(Marshal.GetLastWin32Error());

		var cms = new SignedCms();
		cms.Decode(pszHash);

		// The signature, its certificate chain and the file's hash against the signed digest.
		if (!WinCrypt.isFileTrusted(filename))
			return false;

		foreach (var info in cms.SignerInfos)
		{
			foreach (var attrib in info.UnsignedAttributes)
				if (attrib.Oid.Value == WinCrypt.szOID_RSA_counterSign)
					if (subjectIsZENDENIA(info.Certificate.Subject))
						return true;
		}

		return false;
	}
}
}
