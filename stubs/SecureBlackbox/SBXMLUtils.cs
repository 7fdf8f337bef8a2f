// Stand-in for SecureBlackbox, namespace SBXMLUtils: written from Document.Signer.API's calls.
using SBXMLCore;

namespace SBXMLUtils
{
	public static class __Global
	{
		// The element's Id (also ID or id); "" when it has none.
		public static string GetElementId(TElXMLDOMElement element)
		{
			foreach (string name in new[] { "Id", "ID", "id" })
				if (element.Element.HasAttribute(name)) return element.Element.GetAttribute(name);
			return "";
		}
	}
}
