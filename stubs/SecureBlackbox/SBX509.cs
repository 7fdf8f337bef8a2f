// Stand-in for SecureBlackbox, namespace SBX509: written from Document.Signer.API's calls.
// The certificate is parsed by BouncyCastle; Mono's X509Certificate2 is what callers compare.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using SBRDN;
using SBX509Ext;

namespace SBX509
{
	public enum TSBCertificateValidity { cvOk, cvSelfSigned, cvInvalid, cvStorageError, cvChainUnvalidated }

	// The private key that goes with a certificate: a PKCS#11 token key or a store key.
	public class TElKeyMaterial
	{
		public string KeyExchangePIN { get; set; }
		public string SignaturePIN { get; set; }

		// Signs a message digest (PKCS#1 v1.5): (digest algorithm OID, digest) → signature.
		internal Func<string, byte[], byte[]> SignDigest;
	}

	public class TElX509Certificate
	{
		internal Org.BouncyCastle.X509.X509Certificate Bc;
		TElKeyMaterial keyMaterial = new TElKeyMaterial();

		public TElX509Certificate() { }

		internal TElX509Certificate(byte[] der) { Load(der); }

		internal void Load(byte[] der) { Bc = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(der); }

		internal byte[] Der { get { return Bc.GetEncoded(); } }

		public TElKeyMaterial KeyMaterial { get { return keyMaterial; } }

		public byte[] SerialNumber { get { return Bc.SerialNumber.ToByteArray(); } }

		public TElRelativeDistinguishedName SubjectRDN { get { return Rdn(Bc.SubjectDN); } }

		public TElRelativeDistinguishedName IssuerRDN { get { return Rdn(Bc.IssuerDN); } }

		internal static TElRelativeDistinguishedName Rdn(X509Name name)
		{
			var rdn = new TElRelativeDistinguishedName();
			var oids = name.GetOidList();
			var values = name.GetValueList();
			for (int i = 0; i < oids.Count; i++)
				rdn.Add(Skip2(oids[i].GetEncoded()), System.Text.Encoding.UTF8.GetBytes(values[i]));
			return rdn;
		}

		static byte[] Skip2(byte[] der) { byte[] r = new byte[der.Length - 2]; Array.Copy(der, 2, r, 0, r.Length); return r; }

		/// <summary>
		/// Only the key usage extension is read, and only its digital signature and non-repudiation
		/// bits; SecureBlackbox parses every extension of the certificate.
		/// </summary>
		public TElCertificateExtensions Extensions
		{
			get
			{
				var ext = new TElCertificateExtensions();
				bool[] ku = Bc.GetKeyUsage();
				if (ku != null)
				{
					ext.Included |= 4;
					ext.KeyUsage = new TElKeyUsageExtension { DigitalSignature = ku[0], NonRepudiation = ku[1] };
				}
				return ext;
			}
		}

		// null while no certificate is loaded.
		public X509Certificate2 ToX509Certificate2(bool exportPrivateKey) { return Bc == null ? null : new X509Certificate2(Der); }

		public void FromX509Certificate2(X509Certificate2 cert)
		{
			Load(cert.RawData);
			if (cert.HasPrivateKey)
			{
				var key = cert.PrivateKey as RSA;
				keyMaterial.SignDigest = (oid, digest) => key.SignHash(digest, HashName(oid), RSASignaturePadding.Pkcs1);
			}
		}

		internal static HashAlgorithmName HashName(string oid)
		{
			switch (oid)
			{
				case "1.3.14.3.2.26": return HashAlgorithmName.SHA1;
				case "2.16.840.1.101.3.4.2.2": return HashAlgorithmName.SHA384;
				case "2.16.840.1.101.3.4.2.3": return HashAlgorithmName.SHA512;
				default: return HashAlgorithmName.SHA256;
			}
		}

		public void SaveToBuffer(out byte[] buffer) { buffer = Der; }

		// DER or PEM.
		public int LoadFromBufferAuto(byte[] buffer, int start, int size, string password)
		{
			// The password is ignored, and 0 is returned unless parsing throws; SecureBlackbox
			// uses the password for encrypted input and reports a failed load through a nonzero
			// result.
			byte[] b = new byte[size];
			Array.Copy(buffer, start, b, 0, size);
			Load(b);
			return 0;
		}

		public void LoadFromStream(Stream stream, int count)
		{
			byte[] b = new byte[count];
			int n = 0, r;
			while (n < count && (r = stream.Read(b, n, count - n)) > 0) n += r;
			Load(b);
		}

		public byte[] GetHashSHA1()
		{
			using (var sha = SHA1.Create()) return sha.ComputeHash(Der);
		}

		public void Dispose() { }
	}
}
