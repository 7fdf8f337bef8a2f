// Stand-in for SecureBlackbox, namespace SBCRLStorage: written from Document.Signer.API's calls.
namespace SBCRLStorage
{
	// Fetches a CRL from a distribution point; the HTTP one comes with SBHTTPCRL's factory.
	public class TElCustomCRLRetriever
	{
		internal virtual byte[] Retrieve(string location) { throw new System.NotSupportedException(location); }
	}
}
