/*
 * SHA-1 helpers that return uppercase hex without separators, plus a string prefix helper.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace cipupdater
{
internal static class CipherUtilities
{

	#region >> sha >>

	/// <summary>
	/// The comparison is case-sensitive, so hash must be uppercase hex to match.
	/// </summary>
	public static bool testHash(string hash, string fileName)
	{
		var sha1 = GenerateSHA1ForFile(fileName);
		return sha1.Equals(hash);
	}

	public static string GenerateSHA1ForFile(string fileName)
	{
		try
		{
			var data = File.ReadAllBytes(fileName);
			return GenerateSHA1(data);
		}
		catch (Exception)
		{
			return "";
		}
	}

	public static string toHex(byte[] data)
	{
		return (BitConverter.ToString(data).Replace("-", string.Empty));
	}

	public static string GenerateSHA1(string text)
	{
		var data = Encoding.UTF8.GetBytes(text);
		return (GenerateSHA1(data));
	}

	public static string GenerateSHA1(byte[] b)
	{
		var cryptoProvider = new SHA1Managed();
		b = cryptoProvider.ComputeHash(b);

		return (toHex(b));
	}

	#endregion


	/// <summary>
	/// Returns at most the first n characters; for example, firstN("abcdef", 3) gives "abc", and
	/// null or empty input gives "".
	/// </summary>
	public static string firstN(string s, int n)
	{
		if (string.IsNullOrEmpty(s)) return "";
		if (s.Length < n) return (s);

		return (s.Substring(0, n));
	}
}
}
