namespace Document.Signer.API
{
    /// <summary>
    /// Uses the same CSP and token library as GemplusSmartCard.
    /// </summary>
    public class GemaltoSmartCard : IKnownSmartCards
    {
        /// <summary>
        /// The name must match the provider name registered in Windows exactly.
        /// </summary>
        private static readonly string _csp = "Gemplus GemSAFE Card CSP";
        /// <summary>
        /// Only a file name, so it is found through the normal DLL search path.
        /// </summary>
        private static readonly string _smartCardLibrary = "gclib.dll";

        public string CSP
        {
            get { return _csp; }
        }

        public string SmartCardLibrary
        {
            get { return _smartCardLibrary; }
        }


    }
}
