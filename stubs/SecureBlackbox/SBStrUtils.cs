// Stand-in for SecureBlackbox, namespace SBStrUtils: written from Document.Signer.API's calls.
using System.Text;

namespace SBStrUtils
{
	public static class Unit
	{
		public static string UTF8ToStr(byte[] s) { return s == null ? "" : Encoding.UTF8.GetString(s); }
	}

	public static class __Global
	{
		public static string IntToStr(long value) { return value.ToString(); }
	}
}
