// Stand-in for SecureBlackbox, namespace SBXMLSig: written from Document.Signer.API's calls.
// Builds an XML-DSig signature (ds: prefix) with the references it is given, its key's certificate in
// KeyInfo and, with an XAdES processor, the qualifying properties; digests and canonical forms come
// from System.Security.Cryptography.Xml, the signature from the certificate's key (the card token).
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;
using SBXMLAdES;
using SBXMLCore;
using SBXMLDefs;
using SBXMLSec;

namespace SBXMLSig
{
	public delegate void TSBXMLFormatElementEvent(object Sender, TElXMLDOMElement Element, int Level, string Path, ref string StartTagWhitespace, ref string EndTagWhitespace);
	public delegate void TSBXMLFormatTextEvent(object Sender, ref string Text, short TextType, int Level, string Path);

	public class TElXMLSigner
	{
		const string DS = SignedXml.XmlDsigNamespaceUrl, P = "ds";

		// Base64 content: the text type 1 of OnFormatText.
		static readonly HashSet<string> base64Names = new HashSet<string> { "DigestValue", "SignatureValue", "X509Certificate", "Modulus", "Exponent", "EncapsulatedTimeStamp" };

		XmlElement signature;

		// 1 detached, 2 enveloping, 4 enveloped.
		public int SignatureType { get; set; }
		// 1 Canonical XML 1.0 without comments, 2 with comments.
		public int CanonicalizationMethod { get; set; }
		// 0 public key signature, 1 MAC.
		public int SignatureMethodType { get; set; }
		// As SignerUtils.SignatureMethodToString: 2 RSA-SHA1, 3 RSA-SHA256, 4 RSA-SHA384, 5 RSA-SHA512.
		public int SignatureMethod { get; set; }
		public int MACMethod { get; set; }
		public string KeyName { get; set; }
		public TElXMLKeyInfoData KeyData { get; set; }
		public TElXMLReferenceList References { get; set; } = new TElXMLReferenceList();
		public TElXAdESSigner XAdESProcessor { get; set; }
		public string EnvelopingObjectID { get; set; }

		public event TSBXMLFormatElementEvent OnFormatElement;
		public event TSBXMLFormatTextEvent OnFormatText;

		public void UpdateReferencesDigest()
		{
			foreach (var r in References.Items) r.UpdateDigest();
		}

		public void GenerateSignature()
		{
			var x509 = KeyData as TElXMLKeyInfoX509Data;
			// Only SignatureMethodType 0 with a certificate in TElXMLKeyInfoX509Data is signed
			// here, and anything else throws, a MAC signature made with MACMethod included;
			// SecureBlackbox's signer also makes MAC signatures.
			if (SignatureMethodType != 0 || x509 == null || x509.Certificate == null || x509.Certificate.KeyMaterial.SignDigest == null)
				throw new EElXMLSecurityError("No signing key");
			string sigUri = SignatureUri(), hashOid = SBXMLSec.__Global.DigestOid(SignatureMethod == 2 ? 1 : SignatureMethod);
			XmlDocument doc = References.Items[0].URINode.Node as XmlDocument ?? References.Items[0].URINode.Node.OwnerDocument;

			string id = SBRandom.__Global.SBRndGenerate(2147483647u).ToString();
			signature = doc.CreateElement(P, "Signature", DS);
			signature.SetAttribute("xmlns:" + P, DS);
			signature.SetAttribute("Id", "Signature-" + id);
			var signedInfo = Add(signature, "SignedInfo");
			Add(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", C14NUri());
			Add(signedInfo, "SignatureMethod").SetAttribute("Algorithm", sigUri);
			foreach (var r in References.Items)
				AddReference(signedInfo, r.URI, null, r.TransformChain.Items.ConvertAll(t => t.Algorithm), r.DigestMethod, Convert.ToBase64String(r.DigestValue));
			var signatureValue = Add(signature, "SignatureValue");
			signatureValue.SetAttribute("Id", "SignatureValue-" + id);
			var keyInfo = Add(signature, "KeyInfo");
			if (!string.IsNullOrEmpty(KeyName)) Add(keyInfo, "KeyName").InnerText = KeyName;
			KeyData.Write(keyInfo, P);

			XmlElement signedProps = null, propsDigest = null;
			if (XAdESProcessor != null)
			{
				signedProps = XAdESProcessor.Write(Add(signature, "Object"), "Signature-" + id, P, References.Items[0].DigestMethod);
				propsDigest = AddReference(signedInfo, "#" + signedProps.GetAttribute("Id"), "http://uri.etsi.org/01903#SignedProperties", new List<string>(), References.Items[0].DigestMethod, null);
			}

			// The signature goes where Save will put it: in the enveloped element, else under the root.
			XmlNode target = References.Items[0].URINode.Node;
			if (target is XmlDocument) target = ((XmlDocument)target).DocumentElement;
			// SignatureType 2 is handled like enveloped here: the signature simply goes under the
			// referenced element, and EnvelopingObjectID is never read. An enveloping signature in
			// SecureBlackbox carries the signed data in its own Object element.
			if (SignatureType != 1) target.AppendChild(signature);
			try
			{
				Format(signature, 1, "/" + signature.Name);
				if (signedProps != null)
					SetText(propsDigest, Convert.ToBase64String(SBXMLSec.__Global.Digest(References.Items[0].DigestMethod, SBXMLSec.__Global.C14N(signedProps, false))));
				byte[] hash = SBXMLSec.__Global.Digest(SignatureMethod == 2 ? 1 : SignatureMethod, Canonical(signedInfo));
				SetText(signatureValue, Convert.ToBase64String(x509.Certificate.KeyMaterial.SignDigest(hashOid, hash)));
				if (XAdESProcessor != null)
				{
					XmlElement unsigned = XAdESProcessor.WriteUnsigned(doc, Canonical(signatureValue), C14NUri(), P, References.Items[0].DigestMethod);
					if (unsigned != null)
					{
						string start = Format(unsigned, Level(signedProps), Path(signedProps.ParentNode) + "/" + unsigned.Name);
						signedProps.ParentNode.InsertAfter(unsigned, signedProps);
						if (start != "") signedProps.ParentNode.InsertBefore(doc.CreateTextNode(start), unsigned);
					}
				}
			}
			finally
			{
				if (signature.ParentNode != null) signature.ParentNode.RemoveChild(signature);
			}
		}

		// Puts the signature into the node: the document (as its root when it has none) or an element.
		public void Save(ref TElXMLDOMNode node)
		{
			if (signature == null) throw new EElXMLSecurityError("No signature generated");
			XmlNode target = node.Node is XmlDocument && ((XmlDocument)node.Node).DocumentElement != null ? ((XmlDocument)node.Node).DocumentElement : node.Node;
			XmlDocument doc = target as XmlDocument ?? target.OwnerDocument;
			target.AppendChild(doc == signature.OwnerDocument ? signature : doc.ImportNode(signature, true));
		}

		public void Dispose() { }

		XmlElement Add(XmlElement parent, string name) { return SBXMLSec.__Global.Add(parent, P, name, DS); }

		XmlElement AddReference(XmlElement signedInfo, string uri, string type, List<string> transforms, int digestMethod, string digest)
		{
			var r = Add(signedInfo, "Reference");
			if (type != null) r.SetAttribute("Type", type);
			r.SetAttribute("URI", uri ?? "");
			if (transforms.Count > 0)
			{
				var ts = Add(r, "Transforms");
				foreach (string t in transforms) Add(ts, "Transform").SetAttribute("Algorithm", t);
			}
			Add(r, "DigestMethod").SetAttribute("Algorithm", SBXMLSec.__Global.DigestUri(digestMethod));
			var d = Add(r, "DigestValue");
			if (digest != null) d.InnerText = digest;
			return d;
		}

		string SignatureUri()
		{
			switch (SignatureMethod)
			{
				case 2: return SignedXml.XmlDsigRSASHA1Url;
				case 3: return SignedXml.XmlDsigRSASHA256Url;
				case 4: return SignedXml.XmlDsigRSASHA384Url;
				case 5: return SignedXml.XmlDsigRSASHA512Url;
				// Only the four RSA methods are known to this stub, while SecureBlackbox also
				// offers DSA signature methods.
				default: throw new EElXMLSecurityError("Unsupported signature method " + SignatureMethod);
			}
		}

		string C14NUri()
		{
			switch (CanonicalizationMethod)
			{
				case 1: return SignedXml.XmlDsigC14NTransformUrl;
				case 2: return SignedXml.XmlDsigC14NWithCommentsTransformUrl;
				// Only inclusive Canonical XML 1.0 is accepted here, while SecureBlackbox also
				// offers exclusive canonicalization.
				default: throw new EElXMLSecurityError("Unsupported canonicalization method " + CanonicalizationMethod);
			}
		}

		// The element in its place, canonicalized with CanonicalizationMethod.
		byte[] Canonical(XmlElement e) { return SBXMLSec.__Global.C14N(e, CanonicalizationMethod == 2); }

		static int Level(XmlNode n)
		{
			int level = 0;
			for (; n is XmlElement; n = n.ParentNode) { level++; if (n.LocalName == "Signature" && n.NamespaceURI == DS) break; }
			return level;
		}

		static string Path(XmlNode n)
		{
			return n is XmlElement && !(n.LocalName == "Signature" && n.NamespaceURI == DS) ? Path(n.ParentNode) + "/" + n.Name : "/" + n.Name;
		}

		// Raises the formatting events for the element and everything in it and puts the whitespace
		// they give into the tree; returns the whitespace for before the element's start tag, which the
		// caller places (for the signature itself nobody does: the text before it belongs to the signed data).
		string Format(XmlElement e, int level, string path)
		{
			string start = "", end = "";
			OnFormatElement?.Invoke(this, (TElXMLDOMElement)TElXMLDOMNode.Wrap(e), level, path, ref start, ref end);
			var children = new List<XmlNode>();
			foreach (XmlNode c in e.ChildNodes) children.Add(c);
			foreach (XmlNode c in children)
			{
				if (c is XmlElement)
				{
					string s = Format((XmlElement)c, level + 1, path + "/" + c.Name);
					if (s != "") e.InsertBefore(e.OwnerDocument.CreateTextNode(s), c);
				}
				else if (c is XmlText) FormatText((XmlText)c, level + 1, path);
			}
			if (end != "") e.AppendChild(e.OwnerDocument.CreateTextNode(end));
			return start;
		}

		void FormatText(XmlText t, int level, string path)
		{
			string text = t.Value;
			OnFormatText?.Invoke(this, ref text, (short)(base64Names.Contains(t.ParentNode.LocalName) ? 1 : 0), level, path);
			t.Value = text;
		}

		void SetText(XmlElement e, string text)
		{
			var t = e.OwnerDocument.CreateTextNode(text);
			e.PrependChild(t);
			FormatText(t, Level(e) + 1, Path(e));
		}
	}
}
