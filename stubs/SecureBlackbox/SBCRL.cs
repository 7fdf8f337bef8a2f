// Stand-in for SecureBlackbox, namespace SBCRL: written from Document.Signer.API's calls.
// A certificate revocation list parsed by BouncyCastle.
using System;
using System.IO;
using Org.BouncyCastle.X509;
using SBRDN;

namespace SBCRL
{
	public class TElCertificateRevocationList
	{
		internal X509Crl Bc;
		byte[] der;

		public TElCertificateRevocationList() { }

		internal TElCertificateRevocationList(byte[] data) { Load(data); }

		void Load(byte[] data) { Bc = new X509CrlParser().ReadCrl(data); der = Bc.GetEncoded(); }

		public TElRelativeDistinguishedName Issuer { get { return SBX509.TElX509Certificate.Rdn(Bc.IssuerDN); } }
		public DateTime ThisUpdate { get { return Bc.ThisUpdate; } }
		public DateTime NextUpdate { get { return Bc.NextUpdate ?? DateTime.MaxValue; } }

		public void SaveToBuffer(out byte[] buffer) { buffer = (byte[])der.Clone(); }

		// Reads count bytes (DER or PEM); returns 0.
		public int LoadFromStream(Stream stream, int count)
		{
			byte[] b = new byte[count];
			int n = 0, r;
			while (n < count && (r = stream.Read(b, n, count - n)) > 0) n += r;
			Load(b);
			return 0;
		}
	}
}
