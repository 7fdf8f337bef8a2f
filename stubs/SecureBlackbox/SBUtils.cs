// Stand-in for SecureBlackbox, namespace SBUtils: written from Document.Signer.API's calls.
using System;

namespace SBUtils
{
	public static class __Global
	{
		static string licenseKey;

		// Keeps the key it is given; makes none and checks none.
		public static void SetLicenseKey(string key) { licenseKey = key; }

		public static string BinaryToString(byte[] buffer)
		{
			return buffer == null ? "" : BitConverter.ToString(buffer).Replace("-", "");
		}
	}

	public static class Unit
	{
		public static bool CompareContent(byte[] a, byte[] b)
		{
			if (a == null || b == null) return a == b;
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
			return true;
		}
	}
}
