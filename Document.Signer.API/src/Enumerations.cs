/*
 * Gives names to the CryptoAPI numbers that the Advapi32 and Crypt32 wrappers take, with one enum
 * per parameter. It also keeps the object identifiers of the MD2, MD5 and SHA-1 RSA signature
 * algorithms as strings.
 */
using System;

namespace Document.Signer.API
{
	/// <summary>
	/// CryptoAPI values, grouped as the interop callers name them.
	/// </summary>
	public static class Enumerations
	{
		[Flags]
		public enum AcquireContextFlags : uint
		{
			CRYPT_USER_PROTECTED = 0x2,
			CRYPT_NEWKEYSET = 0x8,
			CRYPT_DELETEKEYSET = 0x10,
			CRYPT_MACHINE_KEYSET = 0x20,
			CRYPT_SILENT = 0x40,
			/// <summary>
			/// 0xF0000000 is above int.MaxValue, hence the uint base. This flag opens a provider
			/// without a key container, so pszContainer must be null.
			/// </summary>
			CRYPT_VERIFYCONTEXT = 0xF0000000
		}

		/// <summary>
		/// CALG_SHA is SHA-1; each of the three hash algorithms here matches one of the szOID
		/// signature identifiers below.
		/// </summary>
		public enum AlgorithmIdentifier
		{
			CALG_MD2 = 0x8001,
			CALG_MD5 = 0x8003,
			CALG_SHA = 0x8004,
			CALG_RSA_SIGN = 0x2400,
			CALG_RSA_KEYX = 0xA400,
			CALG_DES = 0x6601,
			CALG_RC2 = 0x6602,
			CALG_3DES = 0x6603,
			CALG_RC4 = 0x6801
		}

		public enum CertCloseDWFlags
		{
			CERT_CLOSE_STORE_FORCE_FLAG = 1
		}

		public enum CertPropId
		{
			CERT_KEY_PROV_INFO_PROP_ID = 2
		}

		public enum CertSetPropertyDWFlags
		{
			NONE = 0
		}

		public enum CertStoreAddDisposition
		{
			CERT_STORE_ADD_REPLACE_EXISTING = 3
		}

		public enum CertStoreFlags
		{
			CRYPT_EXPORTABLE = 0x1
		}

		public enum CertStoreProvider
		{
			CERT_STORE_PROV_SYSTEM = 10
		}

		public enum CertStructType
		{
			X509_CERT = 1,
			X509_CERT_TO_BE_SIGNED = 2
		}

		public enum CertificateEncodingType
		{
			PKCS_7_OR_X509_ASN_ENCODING = 0x10001
		}

		public enum CertificateFindType
		{
			CERT_FIND_PUBLIC_KEY = 0x60000
		}

		[Flags]
		public enum CertificateFlags
		{
			CERT_STORE_READONLY_FLAG = 0x8000,
			CERT_SYSTEM_STORE_CURRENT_USER = 0x10000,
			CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x20000
		}

		/// <summary>
		/// CRYPT_FIRST restarts a PP_ENUM enumeration; later calls pass NONE until
		/// ERROR_NO_MORE_ITEMS.
		/// </summary>
		public enum GetParamFlags
		{
			NONE = 0,
			CRYPT_FIRST = 1
		}

		public enum GetParamTypes
		{
			PP_ENUMALGS = 1,
			PP_ENUMCONTAINERS = 2,
			PP_CONTAINER = 6,
			PP_KEYEXCHANGE_PIN = 32,
			PP_SIGNATURE_PIN = 33
		}

		public enum HashParameters
		{
			HP_HASHVAL = 2
		}

		public enum KeyBlobType
		{
			SIMPLEBLOB = 1
		}

		public enum KeyContainerPermissions : uint
		{
			CRYPT_DELETEKEYSET = 0x10
		}

		public enum KeyParamQuery
		{
			KP_KEYLEN = 9,
			KP_EFFECTIVE_KEYLEN = 19,
			KP_CERTIFICATE = 26
		}

		public enum KeySetFlags
		{
			CRYPT_MACHINE_KEYSET = 0x20
		}

		public enum KeySpec
		{
			AT_KEYEXCHANGE = 1,
			AT_SIGNATURE = 2
		}

		public enum ProviderType
		{
			PROV_RSA_FULL = 1
		}

		/// <summary>
		/// The base is uint because NTE_BAD_KEYSET exceeds int.MaxValue, so compare it with the
		/// last error cast to uint. It is the error for a key container that does not exist.
		/// </summary>
		public enum Win32ErrorCode : uint
		{
			ERROR_NO_MORE_ITEMS = 259,
			NTE_BAD_KEYSET = 0x80090016
		}

		public static class szOID
		{
			public const string szOID_RSA_MD2RSA = "1.2.840.113549.1.1.2";
			public const string szOID_RSA_MD5RSA = "1.2.840.113549.1.1.4";
			public const string szOID_RSA_SHA1RSA = "1.2.840.113549.1.1.5";
		}
	}
}
