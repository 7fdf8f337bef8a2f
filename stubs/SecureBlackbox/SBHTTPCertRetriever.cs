// Stand-in for SecureBlackbox, namespace SBHTTPCertRetriever: written from Document.Signer.API's calls.
namespace SBHTTPCertRetriever
{
	public static class __Global
	{
		internal static bool Registered;

		// Lets certificate validators fetch a missing CA certificate from the caIssuers address of the
		// certificate's authority information access extension.
		public static void RegisterHTTPCertificateRetrieverFactory() { Registered = true; }
	}
}
