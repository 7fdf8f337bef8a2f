/*
 * Declares CryptoAPI functions from advapi32.dll and wraps several of them in public overloads
 * that pass IntPtr.Zero for reserved pointers, 0 for flags that must be zero, or the numeric value
 * of an enum. Every import sets SetLastError, so after a false return the reason can be read with
 * Marshal.GetLastWin32Error, for example NTE_NO_KEY or NTE_BAD_SIGNATURE from Constants. CryptoAPI
 * needs its calls in order: acquire a provider context, create keys or hashes from it, destroy
 * those with CryptDestroyKey or CryptDestroyHash, and release the context last.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	/// <summary>
	/// CryptoAPI imports from advapi32.dll, with crypto handles as int (32-bit process). The
	/// wrappers with fewer arguments than the API fill in the reserved ones.
	/// </summary>
	public class Advapi32
	{
		/// <summary>
		/// These have the same values as Enumerations.KeySpec but are kept as int, so they fit the
		/// int dwKeySpec parameters of CryptGetUserKey and CryptSignHash without a cast.
		/// </summary>
		public static class KeySpec
		{
			public const int AT_KEYEXCHANGE = 1;
			public const int AT_SIGNATURE = 2;
		}

		/// <summary>
		/// These are the dwFlags values for CryptGetDefaultProvider; the wrapper below picks one of
		/// them from the key domain.
		/// </summary>
		private const uint CRYPT_MACHINE_DEFAULT = 1;
		private const uint CRYPT_USER_DEFAULT = 2;

		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptAcquireContext(ref int phProv, string pszContainer, string pszProvider, Enumerations.ProviderType dwProvType, uint dwFlags);

		/// <summary>
		/// The enum is passed as its bits unchanged. Its only member, CRYPT_DELETEKEYSET, makes the
		/// call delete the named container instead of opening it, and no usable handle comes back
		/// in phProv.
		/// </summary>
		public static bool CryptAcquireContext(ref int phProv, string pszContainer, string pszProvider, Enumerations.ProviderType dwProvType, Enumerations.KeyContainerPermissions dwFlags)
		{
			return CryptAcquireContext(ref phProv, pszContainer, pszProvider, dwProvType, (uint)dwFlags);
		}

		[DllImport("advapi32.dll", EntryPoint = "CryptContextAddRef", SetLastError = true)]
		private static extern bool CryptContextAddRef(int hProv, IntPtr pdwReserved, int dwFlags);

		/// <summary>
		/// Each successful call adds one reference, so the provider is freed only after one more
		/// CryptReleaseContext.
		/// </summary>
		public static bool CryptContextAddRef(int hProv)
		{
			return CryptContextAddRef(hProv, IntPtr.Zero, 0);
		}

		[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
		private static extern bool CryptReleaseContext(int hProv, int dwFlags);

		public static bool CryptReleaseContext(int hProv)
		{
			return CryptReleaseContext(hProv, 0);
		}

		[DllImport("advapi32.dll", EntryPoint = "CryptGetDefaultProviderA", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern bool CryptGetDefaultProvider(Enumerations.ProviderType dwProvType, IntPtr pdwReserved, uint dwFlags, StringBuilder pszProvName, ref int pcbProvName);

		/// <summary>The key domain selects the user's or the machine's default.</summary>
		public static bool CryptGetDefaultProvider(Enumerations.ProviderType dwProvType, EKeyDomain keyDomain, StringBuilder pszProvName, ref int pcbProvName)
		{
			// kdLocalMachine gives CRYPT_MACHINE_DEFAULT (1); any other domain gives
			// CRYPT_USER_DEFAULT (2).
			uint flags = keyDomain == EKeyDomain.kdLocalMachine ? CRYPT_MACHINE_DEFAULT : CRYPT_USER_DEFAULT;
			// On input pcbProvName is the buffer size in bytes, and on output it is the size
			// written, null terminator included; a null StringBuilder asks only for that size.
			return CryptGetDefaultProvider(dwProvType, IntPtr.Zero, flags, pszProvName, ref pcbProvName);
		}

		[DllImport("advapi32.dll", EntryPoint = "CryptEnumProvidersA", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern bool CryptEnumProviders(int dwIndex, IntPtr pdwReserved, int dwFlags, ref Enumerations.ProviderType pdwProvType, StringBuilder pszProvName, ref int pcbProvName);

		/// <summary>
		/// Call with dwIndex 0, 1, 2 and so on until the call returns false with
		/// ERROR_NO_MORE_ITEMS (259). Reset pcbProvName to the buffer size before each call,
		/// because each call overwrites it.
		/// </summary>
		public static bool CryptEnumProviders(int dwIndex, ref Enumerations.ProviderType pdwProvType, StringBuilder pszProvName, ref int pcbProvName)
		{
			return CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref pdwProvType, pszProvName, ref pcbProvName);
		}

		/// <summary>
		/// For PP_ENUMCONTAINERS and PP_ENUMALGS the first call takes CRYPT_FIRST and later calls
		/// take NONE. With pbData IntPtr.Zero the call returns only the needed size in pdwDataLen.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetProvParam(int hProv, Enumerations.GetParamTypes dwParam, IntPtr pbData, ref int pdwDataLen, Enumerations.GetParamFlags dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptSetProvParam(int hProv, Enumerations.GetParamTypes dwParam, IntPtr pbData, Enumerations.GetParamFlags dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGenKey(int hProv, int Algid, int dwFlags, ref int phKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetUserKey(int hProv, int dwKeySpec, ref int phUserKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptDestroyKey(int hKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetKeyParam(int hKey, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", EntryPoint = "CryptGetKeyParam", SetLastError = true)]
		private static extern bool CryptGetKeyParam(int hKey, Enumerations.KeyParamQuery dwParam, IntPtr pbData, ref int pdwDataLen, int dwFlags);

		public static bool CryptGetKeyParam(int hKey, Enumerations.KeyParamQuery dwParam, IntPtr pbData, ref int pdwDataLen)
		{
			return CryptGetKeyParam(hKey, dwParam, pbData, ref pdwDataLen, 0);
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptSetKeyParam(int hKey, Enumerations.KeyParamQuery dwParam, IntPtr pbData, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptExportKey(int hKey, int hExpKey, Enumerations.KeyBlobType dwBlobType, int dwFlags, IntPtr pbData, ref int pdwDataLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptImportKey(int hProv, IntPtr pbData, int dwDataLen, int hPubKey, int dwFlags, ref int phKey);

		/// <summary>
		/// pdwDataLen goes in as the plaintext length and comes back as the ciphertext length,
		/// while dwBufLen is the buffer's capacity. With Final true a block cipher pads the data,
		/// so 10 bytes under CALG_DES (8-byte blocks) become 16, and the buffer must hold 16.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptEncrypt(int hKey, int hHash, bool Final, int dwFlags, IntPtr pbData, ref int pdwDataLen, int dwBufLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptDecrypt(int hKey, int hHash, bool Final, int dwFlags, IntPtr pbData, ref int pdwDataLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGenRandom(int hProv, int dwLen, IntPtr pbBuffer);

		[DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true)]
		private static extern bool CryptCreateHash(int hProv, Enumerations.AlgorithmIdentifier Algid, int hKey, int dwFlags, ref int phHash);

		public static bool CryptCreateHash(int hProv, Enumerations.AlgorithmIdentifier Algid, int hKey, ref int phHash)
		{
			return CryptCreateHash(hProv, Algid, hKey, 0, ref phHash);
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptHashData(int hHash, IntPtr pbData, int dwDataLen, int dwFlags);

		/// <summary>
		/// HP_HASHVAL gives 16 bytes for CALG_MD5 and 20 for CALG_SHA; once the value has been
		/// read, the hash accepts no more CryptHashData.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptGetHashParam(int hHash, Enumerations.HashParameters dwParam, IntPtr pbData, ref int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptDestroyHash(int hHash);

		[DllImport("advapi32.dll", EntryPoint = "CryptSignHashA", SetLastError = true)]
		private static extern bool CryptSignHash(int hHash, int dwKeySpec, IntPtr sDescription, int dwFlags, IntPtr pbSignature, ref int pdwSigLen);

		public static bool CryptSignHash(int hHash, int dwKeySpec, int dwFlags, IntPtr pbSignature, ref int pdwSigLen)
		{
			// No description string is passed. With pbSignature IntPtr.Zero the call only sets
			// pdwSigLen, for example 128 bytes for a 1024-bit RSA key; CryptoAPI writes the
			// signature in little-endian byte order.
			return CryptSignHash(hHash, dwKeySpec, IntPtr.Zero, dwFlags, pbSignature, ref pdwSigLen);
		}

		[DllImport("advapi32.dll", EntryPoint = "CryptVerifySignatureA", SetLastError = true)]
		private static extern bool CryptVerifySignature(int hHash, IntPtr pbSignature, int dwSigLen, int hPubKey, IntPtr sDescription, int dwFlags);

		public static bool CryptVerifySignature(int hHash, IntPtr pbSignature, int dwSigLen, int hPubKey, int dwFlags)
		{
			// The signature must be in the same little-endian order that CryptSignHash produces.
			return CryptVerifySignature(hHash, pbSignature, dwSigLen, hPubKey, IntPtr.Zero, dwFlags);
		}
	}
}
