
/*
 * Reports a constant crypto provider name and native smart card library file name through
 * IKnownSmartCards; nothing here loads or checks that library.
 */
namespace Document.Signer.API {
    public class RSIdSmartCard : IKnownSmartCards {

        private static readonly string _csp = "Microsoft Base Smart Card Crypto Provider";
        private static readonly string _smartCardLibrary = @"rsidp11_x86.dll";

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
