namespace Document.Signer.API
{
    /// <summary>
    /// Uses the generic Windows smart card provider with a separate PKCS#11 library.
    /// </summary>
    public class TrustEdgeIDSmartCard : IKnownSmartCards
    {
        /// <summary>
        /// This is a generic Windows provider, not a card-specific one.
        /// </summary>
        private static readonly string _csp = "Microsoft Base Smart Card Crypto Provider";
        /// <summary>
        /// This is a 32-bit library, so it only loads into a 32-bit process.
        /// </summary>
        private static readonly string _smartCardLibrary = "netsetpkcs11_x86.dll";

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
