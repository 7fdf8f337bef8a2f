// Stand-in for SecureBlackbox, namespace SBWinCertStorage: written from Document.Signer.API's calls.
// The Windows system stores of the current user, read through CryptoAPI (crypt32, stubs/cryptoapi on Linux); a
// certificate with a key provider property signs with that provider's key container (advapi32).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SBCustomCertStorage;
using SBX509;

namespace SBWinCertStorage
{
	public class TElStringList
	{
		internal readonly List<string> items = new List<string>();
		internal System.Action Changed;
		int updating;

		public void Clear() { items.Clear(); if (updating == 0) Changed?.Invoke(); }
		public int Add(string s) { items.Add(s); if (updating == 0) Changed?.Invoke(); return items.Count - 1; }
		public void BeginUpdate() { updating++; }
		public void EndUpdate() { if (--updating == 0) Changed?.Invoke(); }
	}

	public class TElWinCertStorage : TElCustomCertStorage
	{
		readonly TElStringList systemStores = new TElStringList();

		public TElWinCertStorage() { systemStores.Changed = Reload; }

		public TElStringList SystemStores { get { return systemStores; } }

		void Reload()
		{
			certs.Clear();
			foreach (string name in systemStores.items)
			{
				// Every store is opened read-only and in the current user's system location;
				// SecureBlackbox's TElWinCertStorage can also open other store locations and write
				// to a store, which this stub cannot.
				IntPtr store = CryptoApi.CertOpenStore(CryptoApi.CERT_STORE_PROV_SYSTEM_W, 0, 0,
					CryptoApi.CERT_SYSTEM_STORE_CURRENT_USER | CryptoApi.CERT_STORE_READONLY_FLAG, name);
				if (store == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				for (IntPtr ctx = IntPtr.Zero; (ctx = CryptoApi.CertEnumCertificatesInStore(store, ctx)) != IntPtr.Zero; )
				{
					var c = (CryptoApi.CERT_CONTEXT)Marshal.PtrToStructure(ctx, typeof(CryptoApi.CERT_CONTEXT));
					byte[] der = new byte[c.cbCertEncoded];
					Marshal.Copy(c.pbCertEncoded, der, 0, der.Length);
					var e = new TElX509Certificate(der);
					CryptoApi.KEY_PROV_INFO? key = CryptoApi.KeyProvInfo(ctx);
					if (key.HasValue)
					{
						TElKeyMaterial m = e.KeyMaterial;
						m.SignDigest = (oid, digest) => CryptoApi.SignHash(key.Value, m, oid, digest);
					}
					certs.Add(e);
				}
				CryptoApi.CertCloseStore(store, 0);
			}
		}

		public int FindByHashSHA1(byte[] hash)
		{
			for (int i = 0; i < certs.Count; i++)
				if (SBUtils.Unit.CompareContent(certs[i].GetHashSHA1(), hash)) return i;
			return -1;
		}
	}

	static class CryptoApi
	{
		internal const int CERT_STORE_PROV_SYSTEM_W = 10, CERT_SYSTEM_STORE_CURRENT_USER = 0x10000, CERT_STORE_READONLY_FLAG = 0x8000;
		const int CERT_KEY_PROV_INFO_PROP_ID = 2, PP_KEYEXCHANGE_PIN = 32, PP_SIGNATURE_PIN = 33, HP_HASHVAL = 2;

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CONTEXT { public int dwCertEncodingType; public IntPtr pbCertEncoded; public int cbCertEncoded; public IntPtr pCertInfo, hCertStore; }

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct KEY_PROV_INFO
		{
			public string pwszContainerName, pwszProvName;
			public int dwProvType, dwFlags, cProvParam;
			public IntPtr rgProvParam;
			public int dwKeySpec;
		}

		[DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern IntPtr CertOpenStore(int provider, int encoding, int hProv, int flags, string name);
		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern IntPtr CertEnumCertificatesInStore(IntPtr store, IntPtr prev);
		[DllImport("crypt32.dll", SetLastError = true)]
		static extern bool CertGetCertificateContextProperty(IntPtr ctx, int prop, IntPtr data, ref int size);
		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern bool CertCloseStore(IntPtr store, int flags);
		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern bool CryptAcquireContext(ref int hProv, string container, string provider, int type, int flags);
		[DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern bool CryptSetProvParam(int hProv, int param, string data, int flags);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CryptCreateHash(int hProv, int alg, int hKey, int flags, ref int hHash);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CryptSetHashParam(int hHash, int param, byte[] data, int flags);
		[DllImport("advapi32.dll", EntryPoint = "CryptSignHashA", SetLastError = true)]
		static extern bool CryptSignHash(int hHash, int keySpec, IntPtr description, int flags, byte[] signature, ref int size);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CryptDestroyHash(int hHash);
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool CryptReleaseContext(int hProv, int flags);

		// The certificate's CERT_KEY_PROV_INFO_PROP_ID, or null when it has none.
		internal static KEY_PROV_INFO? KeyProvInfo(IntPtr ctx)
		{
			int size = 0;
			if (!CertGetCertificateContextProperty(ctx, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size))
				return null;
			IntPtr data = Marshal.AllocHGlobal(size);
			try
			{
				if (!CertGetCertificateContextProperty(ctx, CERT_KEY_PROV_INFO_PROP_ID, data, ref size))
					return null;
				return (KEY_PROV_INFO)Marshal.PtrToStructure(data, typeof(KEY_PROV_INFO));
			}
			finally
			{
				Marshal.FreeHGlobal(data);
			}
		}

		static void Check(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }

		// PKCS#1 v1.5 signature of the digest with the container's key, after the key material's PINs.
		internal static byte[] SignHash(KEY_PROV_INFO key, TElKeyMaterial m, string oid, byte[] digest)
		{
			int hProv = 0, hHash = 0, size = 0;
			Check(CryptAcquireContext(ref hProv, key.pwszContainerName, key.pwszProvName, key.dwProvType, key.dwFlags));
			try
			{
				if (!string.IsNullOrEmpty(m.KeyExchangePIN)) Check(CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, m.KeyExchangePIN, 0));
				if (!string.IsNullOrEmpty(m.SignaturePIN)) Check(CryptSetProvParam(hProv, PP_SIGNATURE_PIN, m.SignaturePIN, 0));
				Check(CryptCreateHash(hProv, AlgId(oid), 0, 0, ref hHash));
				Check(CryptSetHashParam(hHash, HP_HASHVAL, digest, 0));
				Check(CryptSignHash(hHash, key.dwKeySpec, IntPtr.Zero, 0, null, ref size));
				byte[] signature = new byte[size];
				Check(CryptSignHash(hHash, key.dwKeySpec, IntPtr.Zero, 0, signature, ref size));
				Array.Reverse(signature, 0, size);	// CryptoAPI's byte order is little-endian
				return signature;
			}
			finally
			{
				if (hHash != 0) CryptDestroyHash(hHash);
				CryptReleaseContext(hProv, 0);
			}
		}

		static int AlgId(string oid)
		{
			switch (oid)
			{
				case "1.3.14.3.2.26": return 0x8004;	// CALG_SHA1
				case "2.16.840.1.101.3.4.2.2": return 0x800D;	// CALG_SHA_384
				case "2.16.840.1.101.3.4.2.3": return 0x800E;	// CALG_SHA_512
				default: return 0x800C;	// CALG_SHA_256
			}
		}
	}
}
