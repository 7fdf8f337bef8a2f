/*
 * Returns a fixed crypto provider name and native library file name for this card type; the values
 * are read-only per-instance fields.
 */
namespace Document.Signer.API {
    public class PKSJavaSmartCard : IKnownSmartCards {

        private readonly string _csp = "Microsoft Base Smart Card Crypto Provider";
        private readonly string _smartCardLibrary = @"netsetpkcs11_x86.dll";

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
