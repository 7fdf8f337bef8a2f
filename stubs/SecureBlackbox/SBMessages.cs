// Stand-in for SecureBlackbox, namespace SBMessages: written from Document.Signer.API's calls.
using System;
using SBCustomCertStorage;

namespace SBMessages
{
	public enum TSBMessageSignatureType { mstPublicKey, mstMAC }

	public class TElMessageSigner
	{
		public TElMessageSigner(object owner) { }
		public TElCustomCertStorage CertStorage { get; set; }
		public bool UsePSS { get; set; }
		public bool UseUndefSize { get; set; }
		public TSBMessageSignatureType SignatureType { get; set; }
		public int HashAlgorithm { get; set; }
		/// <summary>
		/// Always throws here, unlike the library's signer, which signs messages.
		/// </summary>
		public int Sign(byte[] input, ref byte[] output, ref int outSize, bool detached) { throw new NotImplementedException(); }
	}
}
