// Stand-in for SecureBlackbox, namespace SBCustomCertStorage: written from Document.Signer.API's calls.
using System.Collections.Generic;
using SBX509;

namespace SBCustomCertStorage
{
	public class TElCustomCertStorage
	{
		internal readonly List<TElX509Certificate> certs = new List<TElX509Certificate>();

		public virtual int Count { get { return certs.Count; } }

		public virtual TElX509Certificate get_Certificates(int index) { return certs[index]; }
	}

	public class TElMemoryCertStorage : TElCustomCertStorage
	{
		public int Options { get; set; }
		public object CRL { get; set; }
		public object CryptoProviderManager { get; set; }
		public object Tag { get; set; }

		public bool Contains(TElX509Certificate cert)
		{
			foreach (var c in certs)
				if (SBUtils.Unit.CompareContent(c.GetHashSHA1(), cert.GetHashSHA1())) return true;
			return false;
		}

		// The certificate object is kept as it is, so its key material goes with it.
		public int Add(TElX509Certificate cert, bool copyPrivateKey)
		{
			certs.Add(cert);
			return certs.Count - 1;
		}

		public void Clear() { certs.Clear(); }
	}
}
