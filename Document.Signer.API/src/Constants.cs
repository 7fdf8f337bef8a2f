/*
 * Gathers the status codes, property identifiers and flags that the interop code passes to or
 * compares with Win32, PC/SC and PKCS#11 calls, as constants and two uint enums. A second
 * Constants class in Document.Signer.API.Window holds one structure-type number for
 * CryptEncodeObject and CryptDecodeObject.
 */
using System;

namespace Document.Signer.API
{
	/// <summary>
	/// Win32, PC/SC and PKCS#11 values used by the interop code; the PKCS#11 ones are taken
	/// from PKCS11Constants.
	/// </summary>
	public static class Constants
	{
		public const int CERT_KEY_PROV_INFO_PROP_ID = 2;
		public const int CUR_BLOB_VERSION = 2;
		public const int ERROR_SUCCESS = 0;
		/// <summary>
		/// unchecked keeps these HRESULTs, whose top bit is set, as negative ints that compare
		/// directly with Marshal.GetLastWin32Error.
		/// </summary>
		public const int NTE_BAD_SIGNATURE = unchecked((int)0x80090006);
		public const int NTE_NO_KEY = unchecked((int)0x8009000D);

		public const UInt32 CKR_OK = PKCS11Constants.CKR_OK;
		public const UInt32 CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012;
		public const UInt32 CKR_ATTRIBUTE_VALUE_INVALID = 0x00000013;
		public const UInt32 CKA_LABEL = PKCS11Constants.CKA_LABEL;
		public const UInt32 CKA_VALUE = PKCS11Constants.CKA_VALUE;
		public const UInt32 CKF_SERIAL_SESSION = PKCS11Constants.CKF_SERIAL_SESSION;
		public const UInt32 CK_UNAVAILABLE_INFORMATION = 0xFFFFFFFF;

		public const UInt32 SCARD_ATTR_ATR_STRING = 0x00090303;

		public enum Return : uint
		{
			CKR_OK = PKCS11Constants.CKR_OK,
			CKR_USER_ALREADY_LOGGED_IN = 0x00000100
		}

		[Flags]
		public enum Flag : uint
		{
			CKF_RW_SESSION = PKCS11Constants.CKF_RW_SESSION,
			CKF_SERIAL_SESSION = PKCS11Constants.CKF_SERIAL_SESSION
		}
	}
}

namespace Document.Signer.API.Window
{
	public static class Constants
	{
		public const int X509_PUBLIC_KEY_INFO = 8;
	}
}
