// Stand-in for SecureBlackbox, namespace SBXMLDefs: written from Document.Signer.API's calls.
using System;

namespace SBXMLDefs
{
	// Raised by the XML signer when a signature cannot be made (unsupported method, no key, timestamp failure).
	public class EElXMLSecurityError : Exception
	{
		public EElXMLSecurityError(string message, Exception inner = null) : base(message, inner) { }
	}
}
