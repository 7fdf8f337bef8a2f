/*
 * Declares crypt32.dll functions for certificate stores, certificate contexts and ASN.1 encoding,
 * taking the typed values from Enumerations as plain ints. CryptoAPI needs a matching release for
 * each acquisition: a store from CertOpenStore is closed with CertCloseStore, and each certificate
 * context returned is freed with CertFreeCertificateContext, unless it is passed to a later call
 * that frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	/// <summary>
	/// Certificate and encoding imports from crypt32.dll, with crypto handles as int (32-bit
	/// process); store names and structure types are passed as their numeric identifiers.
	/// </summary>
	public class Crypt32
	{
		/// <summary>
		/// Returns IntPtr.Zero on failure. For CERT_STORE_PROV_SYSTEM, pvPara points to the store
		/// name and dwFlags carries the store location, such as CERT_SYSTEM_STORE_CURRENT_USER.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertOpenStore(int lpszStoreProvider, int dwMsgAndCertEncodingType, int hCryptProv, int dwFlags, IntPtr pvPara);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, IntPtr pbCertEncoded, int cbCertEncoded);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

		/// <summary>
		/// With pvData IntPtr.Zero only the size is written to pcbData; a second call with a buffer
		/// of that size reads the property.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, IntPtr pvData);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, int dwAddDisposition, IntPtr ppStoreContext);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertAddEncodedCertificateToStore(IntPtr hCertStore, int dwCertEncodingType, IntPtr pbCertEncoded, int cbCertEncoded, int dwAddDisposition, IntPtr ppCertContext);

		/// <summary>
		/// To walk all matches, pass the previous result as pPrevCertContext, which the call frees;
		/// IntPtr.Zero marks the end.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, int dwCertEncodingType, int dwFindFlags, int dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptExportPublicKeyInfo(int hCryptProv, int dwKeySpec, int dwCertEncodingType, IntPtr pInfo, ref int pcbInfo);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptImportPublicKeyInfo(int hCryptProv, int dwCertEncodingType, IntPtr pInfo, ref int phKey);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptEncodeObject(int dwCertEncodingType, int lpszStructType, IntPtr pvStructInfo, IntPtr pbEncoded, ref int pcbEncoded);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptDecodeObject(int dwCertEncodingType, int lpszStructType, IntPtr pbEncoded, int cbEncoded, int dwFlags, IntPtr pvStructInfo, ref int pcbStructInfo);
	}
}
