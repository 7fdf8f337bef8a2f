// Stand-in for SecureBlackbox, namespace SBXMLTransform: written from Document.Signer.API's calls.
using System.Collections.Generic;

namespace SBXMLTransform
{
	public class TElXMLTransform
	{
		internal virtual string Algorithm { get { return null; } }
	}

	// Leaves the signature that holds the reference out of the referenced data.
	public class TElXMLEnvelopedSignatureTransform : TElXMLTransform
	{
		internal override string Algorithm { get { return System.Security.Cryptography.Xml.SignedXml.XmlDsigEnvelopedSignatureTransformUrl; } }
	}

	public class TElXMLTransformChain
	{
		internal readonly List<TElXMLTransform> Items = new List<TElXMLTransform>();

		public int Add(TElXMLTransform transform) { Items.Add(transform); return Items.Count - 1; }

		public int Count { get { return Items.Count; } }
	}
}
