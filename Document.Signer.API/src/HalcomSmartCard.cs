
/*
 * Supplies a fixed crypto service provider name and native library file name through the
 * IKnownSmartCards properties; both are static read-only values.
 */
namespace Document.Signer.API {
    public class HalcomSmartCard : IKnownSmartCards {

        private static readonly string _csp = "Microsoft Base Smart Card Crypto Provider";
        private static readonly string _smartCardLibrary = @"personal.dll";

        #region Properties
        public string CSP {
            get { return _csp; }
        }
        public string SmartCardLibrary {
            get { return _smartCardLibrary; }
        }
        #endregion

    }
}
