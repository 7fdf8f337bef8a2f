/*
 * Shows a text log of what a certificate validator does while it checks a certificate chain,
 * including CRL and OCSP revocation lookups. SetupCertificateValidatorLogging attaches ten private
 * handlers to a validator's events, and each handler writes a heading plus the certificates, CRL
 * or OCSP data involved. All output goes through Log, which indents by level, appends to a static
 * text buffer and copies that buffer into the txtLog box after every line. The before and after
 * validation handlers raise and lower a shared nesting counter, so checks of issuer certificates
 * are indented under the certificate that caused them. Every logged certificate is also gathered
 * once into an in-memory certificate storage, which ClearLog empties together with the text.
 */
namespace Document.Signer.API
{
    public partial class CertificateValidatorLogForm : System.Windows.Forms.Form
    {
        #region "Singleton pattern"
        private static CertificateValidatorLogForm _Instance = null;

        public static CertificateValidatorLogForm Instance
        {
            get
            {
                if (_Instance is null)
                    _Instance = new CertificateValidatorLogForm();
                return _Instance;
            }
        }

        /// <summary>
        /// Only drops the reference, so the next read of Instance constructs a fresh form, and that
        /// form still shows the static text in mmLog until ClearLog runs.
        /// </summary>
        public static void FinalizeInstance()
        {
            if (_Instance is not null)
            {
                _Instance = null;
            }
        }
        #endregion

        #region Private_Fields
        /// <summary>
        /// Static, so the text outlives any one form instance; a form created after
        /// FinalizeInstance appends to the earlier text on its first Log call.
        /// </summary>
        private static string mmLog = "";
        #endregion

        public CertificateValidatorLogForm()
        {
            InitializeComponent();
            // Each form gets its own storage, which LogCertificateInfo fills.
            _CertStorage = new SBCustomCertStorage.TElMemoryCertStorage();
        }

        #region "Certificate Validator Logging"
        /// <summary>
        /// On after certificate validation
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="Validity"></param>
        /// <param name="Reason"></param>
        /// <param name="DoContinue"></param>
        private void HandleAfterCertificateValidation(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, ref SBX509.TSBCertificateValidity Validity, ref int Reason, ref bool DoContinue)
        {
            // Decremented before logging so that the "completed" lines sit at the same indentation
            // as the matching "Starting certificate validation" lines, which were written before
            // _Level was raised.
            _Level -= 1;
            Log("Certificate validation completed", 0);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
            // Validity and Reason are ref parameters but are only read here, so logging never
            // changes the validator's verdict.
            Log("Validity: " + SignerUtils.X509ValidityToString(Validity), 1);
            string theReasonString = SignerUtils.X509ReasonToString(Reason);
            // A null or empty reason text means there is nothing to add, so the Reason line is
            // left out.
            if (!string.IsNullOrEmpty(theReasonString))
            {
                Log("Reason: " + theReasonString, 1);
            }
        }

        /// <summary>
        /// On before certificate validation
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="CACertificate"></param>
        /// <param name="Certificate"></param>
        private void HandleBeforeCertificateValidation(object Sender, SBX509.TElX509Certificate CACertificate, SBX509.TElX509Certificate Certificate)
        {
            Log("Starting certificate validation", 0);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            // Raised after the heading is written, so events fired while this certificate is being
            // checked appear one tab deeper until the matching after-validation handler lowers the
            // counter again.
            _Level += 1;
        }
        /// <summary>
        /// On after CRL use
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="CRL"></param>
        private void HandleAfterCRLUse(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, SBCRL.TElCertificateRevocationList CRL)
        {
            Log("Successfully used CRL", 0);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
            Log("CRL:", 1);
            LogCRL(CRL, 2);
        }
        /// <summary>
        /// On after response use
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="Response"></param>
        private void HandleAfterOCSPResponseUse(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, SBOCSPClient.TElOCSPResponse Response)
        {
            Log("Successfully used OCSP Response", 0);
            Log("Validating Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
            Log("OCSP Response:", 1);
            // The responder is shown as its formatted distinguished name.
            Log("ResponderID: " + SBXMLSec.__Global.FormatRDN(Response.ResponderID.Name), 2);
            Log("Produced At: " + Response.ProducedAt.ToString(), 2);
        }

        /// <summary>
        /// Writes the subject, issuer and serial at the given level, or a single "No Certificate"
        /// line when a null certificate is passed.
        /// </summary>
        private void LogCertificateInfo(SBX509.TElX509Certificate Certificate, int Level)
        {
            if (Certificate is not null)
            {
                Log("Subject: " + SBXMLSec.__Global.FormatRDN(Certificate.SubjectRDN), Level);
                Log("Issuer: " + SBXMLSec.__Global.FormatRDN(Certificate.IssuerRDN), Level);
                Log("Serial: " + SBUtils.__Global.BinaryToString(Certificate.SerialNumber), Level);
                // The Contains check stops a certificate that appears in several events from being
                // added more than once.
                if (!_CertStorage.Contains(Certificate))
                    _CertStorage.Add(Certificate, false);
            }
            else
                Log("No Certificate", Level);
        }

        /// <summary>
        /// Writes the CRL issuer and its ThisUpdate and NextUpdate times, or "No CRL" when none was
        /// supplied.
        /// </summary>
        private void LogCRL(SBCRL.TElCertificateRevocationList CRL, int Level)
        {
            if (CRL is not null)
            {
                Log("Issuer: " + SBXMLSec.__Global.FormatRDN(CRL.Issuer), Level);
                Log("This Update: " + CRL.ThisUpdate.ToString(), Level);
                Log("Next Update: " + CRL.NextUpdate.ToString(), Level);
            }
            else
            {
                Log("No CRL", Level);
            }
        }

        /// <summary>
        /// Nesting depth added to every Log level. It starts at 0 and only the before and after
        /// certificate validation handlers change it.
        /// </summary>
        private int _Level;

        private SBCustomCertStorage.TElMemoryCertStorage _CertStorage;

        /// <summary>
        /// Level is relative, so the effective indent is Level plus _Level tabs. For example,
        /// Log("Serial: ...", 2) with _Level at 1 writes three tabs before the text, and a total of
        /// zero or less writes no tabs.
        /// </summary>
        private void Log(string Str, int Level)
        {
            var Tabs = "";
            Level += _Level;
            while (Level > 0)
            {
                Tabs += "\t";
                Level -= 1;
            }
            // Each call appends one CRLF-terminated line to the whole log and reassigns the full
            // text to the box, so the box always shows everything written since the last ClearLog.
            mmLog = mmLog + Tabs + Str + "\r\n";
            txtLog.Text = mmLog;
        }

        /// <summary>
        /// Resets the shared text and the certificate storage but not _Level, so indentation left
        /// by an unfinished validation carries over.
        /// </summary>
        public void ClearLog()
        {
            mmLog = "";
            txtLog.Text = mmLog;
            _CertStorage.Clear();
        }

        /// <summary>
        /// Set up logging so that Certificate Validator events are shown up in this form
        /// </summary>
        /// <param name="CertValidator">Certificate Validator Instance</param>
        public void SetupCertificateValidatorLogging(SBCertValidator.TElX509CertificateValidator CertValidator)
        {
            // Removing first means repeated setup for the same validator leaves one subscription
            // per handler, because removing a delegate that was never added does nothing.
            ClearCertificateValidatorLogging(CertValidator);
            CertValidator.OnAfterCertificateValidation += HandleAfterCertificateValidation;
            CertValidator.OnBeforeCertificateValidation += HandleBeforeCertificateValidation;

            CertValidator.OnAfterCRLUse += HandleAfterCRLUse;
            CertValidator.OnBeforeCRLRetrieverUse += HandleBeforeCRLRetrieverUse;
            CertValidator.OnCRLError += HandleCRLError;
            CertValidator.OnCRLRetrieved += HandleCRLRetrieved;

            CertValidator.OnAfterOCSPResponseUse += HandleAfterOCSPResponseUse;
            CertValidator.OnBeforeOCSPClientUse += HandleBeforeOCSPClientUse;
            CertValidator.OnOCSPError += HandleOCSPError;
            CertValidator.OnOCSPResponseSignerValid += HandleOCSPResponseSignerValid;
        }

        /// <summary>
        /// Clear up logging
        /// </summary>
        /// <param name="CertValidator">Certificate Validator Instance</param>
        public void ClearCertificateValidatorLogging(SBCertValidator.TElX509CertificateValidator CertValidator)
        {
            // Detaches the same ten handlers that SetupCertificateValidatorLogging attaches; it
            // must be given the same validator instance to stop that validator's events reaching
            // this form.
            CertValidator.OnAfterCertificateValidation -= HandleAfterCertificateValidation;
            CertValidator.OnBeforeCertificateValidation -= HandleBeforeCertificateValidation;

            CertValidator.OnAfterCRLUse -= HandleAfterCRLUse;
            CertValidator.OnBeforeCRLRetrieverUse -= HandleBeforeCRLRetrieverUse;
            CertValidator.OnCRLError -= HandleCRLError;
            CertValidator.OnCRLRetrieved -= HandleCRLRetrieved;

            CertValidator.OnAfterOCSPResponseUse -= HandleAfterOCSPResponseUse;
            CertValidator.OnBeforeOCSPClientUse -= HandleBeforeOCSPClientUse;
            CertValidator.OnOCSPError -= HandleOCSPError;
            CertValidator.OnOCSPResponseSignerValid -= HandleOCSPResponseSignerValid;
        }

        /// <summary>
        /// Logging function for OnOCSPResponseSignerValid event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="Response"></param>
        /// <param name="SignerCertificate"></param>
        /// <param name="SignerValid"></param>
        private void HandleOCSPResponseSignerValid(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, SBOCSPClient.TElOCSPResponse Response, SBX509.TElX509Certificate SignerCertificate, ref bool SignerValid)
        {
            Log("Cheking validity of OCSP Response signer", 0);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
            Log("OCSP Response:", 1);
            Log("ResponderID: " + SBXMLSec.__Global.FormatRDN(Response.ResponderID.Name), 2);
            Log("Produced At: " + Response.ProducedAt.ToString(), 2);
            Log("OCSP Response Signer Certificate:", 1);
            LogCertificateInfo(SignerCertificate, 2);
            // SignerValid is logged as the validator holds it when the event fires, and this
            // handler does not change it.
            Log("OCSP Response signer valid: " + SignerValid.ToString(), 1);
        }
        /// <summary>
        /// Logging function for OnOCSPError event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="Location"></param>
        /// <param name="Client"></param>
        /// <param name="ErrorCode"></param>
        private void HandleOCSPError(object Sender, SBX509.TElX509Certificate Certificate, string Location, SBOCSPClient.TElOCSPClient Client, int ErrorCode)
        {
            Log("Encountered OCSP error", 0);
            Log("Error Code: " + ErrorCode.ToString(), 1);
            Log("Location: " + Location, 1);
            // The client may be null, so its runtime type name is logged only when one is present.
            if (Client is null)
                Log("OCSP Client: NULL", 1);
            else
                Log("OCSP Client: " + Client.GetType().Name, 1);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
        }

        /// <summary>
        /// Logging function for OnBeforeOCSPClientUse event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="OCSPLocation"></param>
        /// <param name="OCSPClient"></param>
        private void HandleBeforeOCSPClientUse(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, string OCSPLocation, ref SBOCSPClient.TElOCSPClient OCSPClient)
        {
            Log("Will be retrieving OCSP Response", 0);
            Log("Location: " + OCSPLocation, 1);
            // OCSPClient is a ref parameter that this handler only reads, so the validator keeps
            // whatever client it chose.
            if (OCSPClient is null)
                Log("OCSP Client: NULL", 1);
            else
                Log("OCSP Client: " + OCSPClient.GetType().Name, 1);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
        }

        /// <summary>
        /// Logging function for OnBeforeCRLRetrieverUse event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="NameType"></param>
        /// <param name="Location"></param>
        /// <param name="Retriever"></param>
        private void HandleBeforeCRLRetrieverUse(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, SBX509Ext.TSBGeneralName NameType, string Location, ref SBCRLStorage.TElCustomCRLRetriever Retriever)
        {
            Log("Will be retrieving CRL", 0);
            Log("Location: " + Location, 1);
            Log("Name Type: " + NameType.ToString(), 1);
            // The retriever is a ref parameter that is only read here; its type name shows which
            // retriever class the validator picked.
            if (Retriever is null)
                Log("Retriever: NULL", 1);
            else
                Log("Retriever: " + Retriever.GetType().Name, 1);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
        }
        /// <summary>
        /// Logging function for OnCRLError event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="Location"></param>
        /// <param name="Retriever"></param>
        /// <param name="ErrorCode"></param>
        private void HandleCRLError(object Sender, SBX509.TElX509Certificate Certificate, string Location, SBCRLStorage.TElCustomCRLRetriever Retriever, int ErrorCode)
        {
            Log("Encountered CRL error", 0);
            Log("Error Code: " + ErrorCode.ToString(), 1);
            Log("Location: " + Location, 1);
            if (Retriever is null)
                Log("Retriever: NULL", 1);
            else
                Log("Retriever: " + Retriever.GetType().Name, 1);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
        }
        /// <summary>
        /// Logging function for OnCRLRetrieved event
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Certificate"></param>
        /// <param name="CACertificate"></param>
        /// <param name="NameType"></param>
        /// <param name="Location"></param>
        /// <param name="CRL"></param>
        private void HandleCRLRetrieved(object Sender, SBX509.TElX509Certificate Certificate, SBX509.TElX509Certificate CACertificate, SBX509Ext.TSBGeneralName NameType, string Location, SBCRL.TElCertificateRevocationList CRL)
        {
            // Logs the fetched CRL together with the location and name type it was retrieved by.
            Log("CRL Retrieved", 0);
            Log("Location: " + Location, 1);
            Log("Name Type: " + NameType.ToString(), 1);
            Log("Certificate:", 1);
            LogCertificateInfo(Certificate, 2);
            Log("CA Certificate:", 1);
            LogCertificateInfo(CACertificate, 2);
            Log("CRL:", 1);
            LogCRL(CRL, 2);
        }
        #endregion
    }
}
