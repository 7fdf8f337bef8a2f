namespace Document.Signer.API
{
	/// <summary>
	/// Chosen for ATRs listed with cardType Gemplus.
	/// </summary>
	public class GemplusSmartCard : IKnownSmartCards
	{
		/// <summary>
		/// Same provider and library as GemaltoSmartCard.
		/// </summary>
		private static readonly string _csp = "Gemplus GemSAFE Card CSP";
		private static readonly string _smartCardLibrary = "gclib.dll";

		public string CSP
		{
			get {return _csp;}
		}

		public string SmartCardLibrary
		{
			get {return _smartCardLibrary;}
		}
		

	}
}
