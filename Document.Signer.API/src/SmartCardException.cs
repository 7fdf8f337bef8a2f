/*
 * Carries a smart-card failure message together with an optional SCErrors code and the
 * IKnownSmartCards card type involved. Constructors that omit the code leave ErrorCode at
 * SCErrors.Undefined, and those that omit the card type leave SmartCardType null, so handlers must
 * expect both defaults.
 */
using System;

namespace Document.Signer.API {
    public class SmartCardException : Exception {

        /// <summary>
        /// These defaults hold only when a constructor does not pass a value; neither field changes
        /// after construction.
        /// </summary>
        private SCErrors errorCode = SCErrors.Undefined;
        private IKnownSmartCards smartCardType = null;

        public SmartCardException(string message)
            : base(message) {
        }

        public SmartCardException(string message, Exception innerException)
            : base(message, innerException) {
        }

        public SmartCardException(string message, SCErrors errorCode)
            : base(message) {
            this.errorCode = errorCode;
        }

        public SmartCardException(string message, SCErrors errorCode, IKnownSmartCards smartCardType)
            : base(message) {
            this.errorCode = errorCode;
            this.smartCardType = smartCardType;
        }

        public SmartCardException(string message, SCErrors errorCode, Exception innerException)
            : base(message, innerException) {
            this.errorCode = errorCode;
        }

        public SmartCardException(string message, SCErrors errorCode, Exception innerException, IKnownSmartCards smartCardType)
            : base(message, innerException) {
            this.errorCode = errorCode;
            this.smartCardType = smartCardType;
        }

        public SCErrors ErrorCode { get { return this.errorCode; } }
        public IKnownSmartCards SmartCardType { get { return this.smartCardType; } }

    }
}
