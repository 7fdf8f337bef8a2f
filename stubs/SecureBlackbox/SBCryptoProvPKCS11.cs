// Stand-in for SecureBlackbox, namespace SBCryptoProvPKCS11: written from Document.Signer.API's calls.
namespace SBCryptoProvPKCS11
{
	public class TElPKCS11CryptoProvider
	{
		public void Dispose() { }
	}
}
