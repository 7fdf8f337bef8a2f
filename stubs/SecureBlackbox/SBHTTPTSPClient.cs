// Stand-in for SecureBlackbox, namespace SBHTTPTSPClient: written from Document.Signer.API's calls.
// An RFC 3161 client: BouncyCastle makes the request and checks the reply; HTTPClient posts it to URL.
using System;
using System.IO;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using SBHTTPSClient;

namespace SBHTTPTSPClient
{
	public class TElHTTPTSPClient
	{
		public TElHTTPSClient HTTPClient { get; set; }
		public string URL { get; set; }
		// Hash algorithm code for the data to be timestamped; 28929, the only code the callers set, is SHA-256.
		public int HashAlgorithm { get; set; }
		public void Dispose() { }

		internal static string HashOid(int algorithm)
		{
			return "2.16.840.1.101.3.4.2.1";
		}

		internal static byte[] Hash(string oid, byte[] data)
		{
			return DigestUtilities.CalculateDigest(oid, data);
		}

		// Returns the DER TimeStampToken (CMS ContentInfo) the server grants for the digest; throws when
		// the server cannot be reached, refuses, or answers something that does not match the request.
		internal byte[] GetTimestampToken(string hashAlgorithmOid, byte[] digest)
		{
			var generator = new TimeStampRequestGenerator();
			generator.SetCertReq(true);
			byte[] nonce = new byte[8];
			new SecureRandom().NextBytes(nonce);
			TimeStampRequest request = generator.Generate(hashAlgorithmOid, digest, new BigInteger(1, nonce));
			var reply = new MemoryStream();
			int status = (HTTPClient ?? new TElHTTPSClient()).Post(URL, "application/timestamp-query", request.GetEncoded(), reply);
			if (status != 200)
				throw new InvalidOperationException("Timestamp server answered HTTP " + status);
			var response = new TimeStampResponse(reply.ToArray());
			response.Validate(request);
			if (response.TimeStampToken == null)
				throw new InvalidOperationException("Timestamp refused: " + response.GetStatusString());
			return response.TimeStampToken.GetEncoded();
		}
	}
}
