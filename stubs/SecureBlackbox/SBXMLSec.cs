// Stand-in for SecureBlackbox, namespace SBXMLSec: written from Document.Signer.API's calls.
// References, KeyInfo data and the digest/canonicalization helpers the XML signer uses (System.Security.Cryptography.Xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using SBRDN;
using SBX509;
using SBXMLCore;
using SBXMLDefs;
using SBXMLTransform;

namespace SBXMLSec
{
	public class TElXMLKeyInfoData
	{
		// Adds this data's children to a ds:KeyInfo element.
		internal virtual void Write(XmlElement keyInfo, string dsPrefix) { }

		public virtual void Dispose() { }
	}

	// ds:X509Data with the certificate, and ds:KeyValue with its RSA key when IncludeKeyValue is set.
	public class TElXMLKeyInfoX509Data : TElXMLKeyInfoData
	{
		public TElXMLKeyInfoX509Data(bool ownCertificate) { }

		public bool IncludeKeyValue { get; set; }
		public TElX509Certificate Certificate { get; set; }

		internal override void Write(XmlElement keyInfo, string p)
		{
			byte[] der;
			Certificate.SaveToBuffer(out der);
			var x509 = __Global.Add(keyInfo, p, "X509Data", SignedXml.XmlDsigNamespaceUrl);
			__Global.Add(x509, p, "X509Certificate", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(der));
			var rsa = Certificate.ToX509Certificate2(false).PublicKey.Key as RSA;
			if (IncludeKeyValue && rsa != null)
			{
				RSAParameters k = rsa.ExportParameters(false);
				var value = __Global.Add(__Global.Add(keyInfo, p, "KeyValue", SignedXml.XmlDsigNamespaceUrl), p, "RSAKeyValue", SignedXml.XmlDsigNamespaceUrl);
				__Global.Add(value, p, "Modulus", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(k.Modulus));
				__Global.Add(value, p, "Exponent", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(k.Exponent));
			}
		}
	}

	public class TElXMLReference
	{
		public TElXMLReference() { TransformChain = new TElXMLTransformChain(); }

		// Digest method code: 0 MD5, 1 SHA-1, 2 SHA-224, 3 SHA-256, 4 SHA-384, 5 SHA-512 (as the MAC codes).
		public int DigestMethod { get; set; }
		public string URI { get; set; }
		public TElXMLDOMNode URINode { get; set; }
		public TElXMLTransformChain TransformChain { get; private set; }

		internal byte[] DigestValue;

		// Digest of the referenced node: the whole document (comments left out) or the element,
		// canonicalized (inclusive C14N 1.0). Called before the signature is in the document, so the
		// enveloped-signature transform has nothing to take out.
		internal void UpdateDigest()
		{
			XmlNode node = URINode.Node;
			DigestValue = __Global.Digest(DigestMethod, node is XmlDocument ? __Global.C14N((XmlDocument)node) : __Global.C14N((XmlElement)node, false));
		}
	}

	public class TElXMLReferenceList
	{
		internal readonly List<TElXMLReference> Items = new List<TElXMLReference>();

		public int Add(TElXMLReference reference) { Items.Add(reference); return Items.Count - 1; }

		public int Count { get { return Items.Count; } }
	}

	public static class __Global
	{
		// "CN=..., O=..." from the (OID, value) pairs.
		public static string FormatRDN(TElRelativeDistinguishedName rdn)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < rdn.Count; i++)
			{
				byte[] c = rdn.get_OIDs(i);
				byte[] der = new byte[c.Length + 2];
				der[0] = 6; der[1] = (byte)c.Length;
				Array.Copy(c, 0, der, 2, c.Length);
				var oid = (Org.BouncyCastle.Asn1.DerObjectIdentifier)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(der);
				string name;
				if (!Org.BouncyCastle.Asn1.X509.X509Name.DefaultSymbols.TryGetValue(oid, out name)) name = oid.Id;
				if (sb.Length > 0) sb.Append(", ");
				sb.Append(name).Append('=').Append(Encoding.UTF8.GetString(rdn.get_Values(i)));
			}
			return sb.ToString();
		}

		internal static XmlElement Add(XmlElement parent, string prefix, string name, string ns, string text = null)
		{
			var e = parent.OwnerDocument.CreateElement(prefix, name, ns);
			if (text != null) e.InnerText = text;
			parent.AppendChild(e);
			return e;
		}

		internal static string DigestUri(int method)
		{
			switch (method)
			{
				case 1: return SignedXml.XmlDsigSHA1Url;
				case 3: return SignedXml.XmlDsigSHA256Url;
				case 4: return SignedXml.XmlDsigSHA384Url;
				case 5: return SignedXml.XmlDsigSHA512Url;
				default: throw new EElXMLSecurityError("Unsupported digest method " + method);
			}
		}

		internal static string DigestOid(int method)
		{
			switch (method)
			{
				case 1: return "1.3.14.3.2.26";
				case 3: return "2.16.840.1.101.3.4.2.1";
				case 4: return "2.16.840.1.101.3.4.2.2";
				case 5: return "2.16.840.1.101.3.4.2.3";
				default: throw new EElXMLSecurityError("Unsupported digest method " + method);
			}
		}

		internal static byte[] Digest(int method, byte[] data)
		{
			DigestUri(method);
			using (var h = HashAlgorithm.Create(method == 1 ? "SHA1" : method == 3 ? "SHA256" : method == 4 ? "SHA384" : "SHA512"))
				return h.ComputeHash(data);
		}

		internal static byte[] C14N(XmlDocument doc, bool withComments = false)
		{
			var t = new XmlDsigC14NTransform(withComments);
			t.LoadInput(doc);
			return ((MemoryStream)t.GetOutput(typeof(Stream))).ToArray();
		}

		// An element as the apex of a node-set: a copy of it in a document of its own that carries the
		// namespace declarations in scope at its place (what SignedXml does when it checks "#id" references).
		internal static byte[] C14N(XmlElement element, bool withComments)
		{
			var doc = new XmlDocument { PreserveWhitespace = true };
			var copy = (XmlElement)doc.ImportNode(element, true);
			doc.AppendChild(copy);
			for (XmlNode n = element.ParentNode; n is XmlElement; n = n.ParentNode)
				foreach (XmlAttribute a in n.Attributes)
					if ((a.Prefix == "xmlns" || a.Name == "xmlns") && !copy.HasAttribute(a.Name))
						copy.SetAttribute(a.Name, a.Value);
			return C14N(doc, withComments);
		}
	}
}
