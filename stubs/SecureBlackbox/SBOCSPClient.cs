// Stand-in for SecureBlackbox, namespace SBOCSPClient: written from Document.Signer.API's calls.
// OCSP requests and responses through BouncyCastle.
using System;
using Org.BouncyCastle.Ocsp;
using SBRDN;

namespace SBOCSPClient
{
	// Sends a DER OCSP request to a responder; the HTTP one comes with SBHTTPOCSPClient's factory.
	public class TElOCSPClient
	{
		internal virtual byte[] Send(string location, byte[] request) { throw new NotSupportedException(location); }
	}

	public class TElResponderID
	{
		internal Org.BouncyCastle.Asn1.X509.X509Name ByName;

		// Empty when the responder is named by its key hash.
		public TElRelativeDistinguishedName Name
		{
			get { return ByName == null ? new TElRelativeDistinguishedName() : SBX509.TElX509Certificate.Rdn(ByName); }
		}
	}

	public class TElOCSPResponse
	{
		internal readonly byte[] Der;
		internal readonly BasicOcspResp Basic;

		// data: a DER OCSPResponse; throws unless it is a successful basic response.
		internal TElOCSPResponse(byte[] data)
		{
			var resp = new OcspResp(data);
			if (resp.Status != 0) throw new InvalidOperationException("OCSP status " + resp.Status);
			Basic = (BasicOcspResp)resp.GetResponseObject();
			Der = data;
		}

		public TElResponderID ResponderID
		{
			get { return new TElResponderID { ByName = Basic.ResponderId.ToAsn1Object().Name }; }
		}

		public DateTime ProducedAt { get { return Basic.ProducedAt; } }

		// Copies the DER response to buffer at startIndex; with a null or short buffer only sets size to
		// the length needed and returns false.
		public bool Save(ref byte[] buffer, int startIndex, ref int size)
		{
			if (buffer == null || buffer.Length - startIndex < Der.Length) { size = Der.Length; return false; }
			Array.Copy(Der, 0, buffer, startIndex, Der.Length);
			size = Der.Length;
			return true;
		}
	}
}
