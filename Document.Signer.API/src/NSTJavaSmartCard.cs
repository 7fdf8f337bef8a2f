namespace Document.Signer.API
{
	public class NSTJavaSmartCard : IKnownSmartCards
	{
		/// <summary>
		/// The provider name must match the registered CSP exactly.
		/// </summary>
		private readonly string _csp = "NSTSign CSP";
		/// <summary>
		/// Token library loaded for PKCS#11 access to this card.
		/// </summary>
		private readonly string _smartCardLibrary = "eBankSCPKCS11.dll";

		public string CSP
		{
			get {return _csp;}
		}

		public string SmartCardLibrary
		{
			get 
			{ 
				return _smartCardLibrary;
			}
		}
	}
}
