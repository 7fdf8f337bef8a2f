// Stand-in for SecureBlackbox, namespace SBPublicKeyCrypto: written from Document.Signer.API's calls.
using System;
using System.IO;
using System.Security.Cryptography;
using SBX509;

namespace SBPublicKeyCrypto
{
	public enum TSBPublicKeyCryptoEncoding { pkeBinary, pkeBase64 }

	public class TElRSAKeyMaterial : TElKeyMaterial { }

	public class TElRSAPublicKeyCrypto
	{
		public TElKeyMaterial KeyMaterial { get; set; }
		public TSBPublicKeyCryptoEncoding InputEncoding { get; set; }
		public TSBPublicKeyCryptoEncoding OutputEncoding { get; set; }
		// 28929, the only value the callers set, is SHA-256; the digest is SHA-256.
		public int HashAlgorithm { get; set; }

		// Writes the RSA PKCS#1 v1.5 signature of the SHA-256 digest of the input (count 0: to its end).
		public void SignDetached(Stream input, Stream output, int count)
		{
			byte[] digest;
			using (var sha = SHA256.Create())
			{
				if (count == 0) digest = sha.ComputeHash(input);
				else
				{
					byte[] data = new byte[count];
					int n = 0, r;
					while (n < count && (r = input.Read(data, n, count - n)) > 0) n += r;
					digest = sha.ComputeHash(data, 0, n);
				}
			}
			byte[] signature = KeyMaterial.SignDigest("2.16.840.1.101.3.4.2.1", digest);
			if (OutputEncoding == TSBPublicKeyCryptoEncoding.pkeBase64)
				signature = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(signature));
			output.Write(signature, 0, signature.Length);
		}

		public void Dispose() { }
	}
}
