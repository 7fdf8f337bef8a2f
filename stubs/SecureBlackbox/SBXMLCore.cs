// Stand-in for SecureBlackbox, namespace SBXMLCore: written from Document.Signer.API's calls.
// The DOM classes wrap System.Xml nodes. Each XmlNode has exactly one wrapper, so callers may compare
// wrappers by reference (SignerUtils, SignerManager do).
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;

namespace SBXMLCore
{
	public class TElXMLDOMNode
	{
		static readonly ConditionalWeakTable<XmlNode, TElXMLDOMNode> wrappers = new ConditionalWeakTable<XmlNode, TElXMLDOMNode>();

		internal readonly XmlNode Node;

		internal TElXMLDOMNode(XmlNode node) { Node = node; wrappers.Add(node, this); }

		internal static TElXMLDOMNode Wrap(XmlNode node)
		{
			if (node == null) return null;
			TElXMLDOMNode w;
			if (wrappers.TryGetValue(node, out w)) return w;
			if (node is XmlDocument) return new TElXMLDOMDocument((XmlDocument)node);
			if (node is XmlElement) return new TElXMLDOMElement((XmlElement)node);
			return new TElXMLDOMNode(node);
		}

		public TElXMLDOMNode ParentNode { get { return Wrap(Node.ParentNode); } }
		public TElXMLDOMNode FirstChild { get { return Wrap(Node.FirstChild); } }
		public TElXMLDOMNode NextSibling { get { return Wrap(Node.NextSibling); } }
		public string NodeName { get { return Node.Name; } }

		// DOM node type numbers (1 = element, 3 = text, 9 = document); whitespace counts as text.
		public int NodeType
		{
			get
			{
				var t = Node.NodeType;
				return t == XmlNodeType.Whitespace || t == XmlNodeType.SignificantWhitespace ? 3 : (int)t;
			}
		}
	}

	public class TElXMLDOMElement : TElXMLDOMNode
	{
		internal TElXMLDOMElement(XmlElement element) : base(element) { }

		internal XmlElement Element { get { return (XmlElement)Node; } }

		public string get_AttribStrings(string name) { return Element.GetAttribute(name); }

		public void set_AttribStrings(string name, string value) { Element.SetAttribute(name, value); }
	}

	public class TElXMLDOMDocument : TElXMLDOMNode
	{
		public TElXMLDOMDocument() : base(new XmlDocument { PreserveWhitespace = true, XmlResolver = null }) { }

		internal TElXMLDOMDocument(XmlDocument document) : base(document) { }

		internal XmlDocument Document { get { return (XmlDocument)Node; } }

		public TElXMLDOMElement DocumentElement { get { return (TElXMLDOMElement)Wrap(Document.DocumentElement); } }

		// Throws XmlException when the stream holds no well-formed XML.
		public void LoadFromStream(Stream stream, string encoding, bool preserveWhitespace)
		{
			Document.PreserveWhitespace = preserveWhitespace;
			Document.Load(stream);
		}

		// Writes the document as it is, adding no whitespace (the signer's formatting is already in the tree).
		public void SaveToStream(Stream stream, int options, string encoding)
		{
			Document.PreserveWhitespace = true;
			Document.Save(stream);
		}

		public void Dispose() { }
	}
}
