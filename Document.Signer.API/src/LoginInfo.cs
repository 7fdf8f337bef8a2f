/*
 * Gathers what a signing login needs for one certificate: the reader name, the card type and its
 * ATR, the card's PKCS#11 library, and a display string made from the subject and issuer common
 * names. The two smart-card constructors resolve the card type first, from the detector's reader
 * entry or by recognising the ATR. They then copy its library name and call PKCS11Information to
 * fill PIN retries and serial number from the token. The soft-certificate constructor skips all
 * card lookups and leaves the card fields null. Every constructor except the copy constructor
 * builds CommonString through ExtractCommonName.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Document.Signer.API
{
    /// <summary>
    /// Details for a login info
    /// </summary>
    public class LoginInfo
    {
        string _reader;
        IKnownSmartCards _cardType;
        X509Certificate2 _certificate;
        string _commonString;
        string _serialNumber;
        string _smartCardLibrary;
        byte[] _atr;
        string _csp;
        /// <summary>
        /// Set to -1 before the token query and kept when the query is skipped or fails; the
        /// soft-certificate constructor sets 0 instead.
        /// </summary>
        int _pinRetries;

        // some special cases might take more time to install
        // therefore the login is split in two parts
        bool _installCertificate = false;

        #region Constructors
        /// <summary>
        /// Creates a new LoginInfo
        /// </summary>
        /// <param name="smartCardDetector"></param>
        /// <param name="certificate">Certificate</param>
        /// <param name="reader">Smart card reader</param>
        public LoginInfo(SmartCardDetector smartCardDetector, X509Certificate2 certificate, string reader)
        {
            // The reader name must be listed by the detector; otherwise Reader returns null and
            // this line throws NullReferenceException.
            _certificate = certificate;
            _reader = reader;
            _cardType = smartCardDetector.Reader(reader).SmartCard.CardType;
            _atr = smartCardDetector.Reader(reader).ATR;
            // Must be assigned before PKCS11Information, which skips the token query when this
            // library name is empty.
            _smartCardLibrary = _cardType.SmartCardLibrary;

            PKCS11Information();

            // Format is subject CN, a slash, then issuer CN, e.g. "Test User/Test CA".
            _commonString = string.Format("{0}/{1}",
              ExtractCommonName(_certificate.Subject),
              ExtractCommonName(_certificate.Issuer));
        }

        /// <summary>
        /// Creates a new LoginInfo
        /// </summary>
        /// <param name="smartCardDetector"></param>
        /// <param name="certificate">Certificate</param>
        /// <param name="reader">Smart card reader</param>
        /// <param name="atr">ATR</param>
        public LoginInfo(SmartCardDetector smartCardDetector, X509Certificate2 certificate, string reader, byte[] atr)
        {
            _certificate = certificate;
            _reader = reader;

            CardRecognizer cardRecognizer = new CardRecognizer();
            // The card type comes from the ATR alone, so the reader need not appear in any
            // detector list; a null result would throw on the SmartCardLibrary read two lines
            // below.
            _cardType = cardRecognizer.ResolveCardType(atr);
            _atr = atr;
            _smartCardLibrary = _cardType.SmartCardLibrary;

            PKCS11Information();

            _commonString = string.Format("{0}/{1}",
              ExtractCommonName(_certificate.Subject),
              ExtractCommonName(_certificate.Issuer));
        }

        /// <summary>
        /// Copy a LoginInfo
        /// </summary>
        /// <param name="info"></param>
        public LoginInfo(LoginInfo info)
        {
            // Copies references, so the copy shares the certificate and the ATR array with the
            // original; InstallCertificate is not copied and starts false.
            _atr = info.ATR;
            _cardType = info.CardType;
            _certificate = info.Certificate;
            _commonString = info.CommonString;
            _csp = info.CSP;
            _pinRetries = info.PinRetries;
            _reader = info.Reader;
            _serialNumber = info.SerialNumber;
            _smartCardLibrary = info.SmartCardLibrary;
        }

        /// <summary>
        /// Creates a new soft-certificate LoginInfo
        /// </summary>
        /// <param name="certificate"></param>
        public LoginInfo(X509Certificate2 certificate)
        {
            // No token is queried, so PinRetries is 0 and SerialNumber is null, unlike the -1 and
            // empty string a smart-card login keeps when its query is skipped.
            _atr = null;
            _cardType = null;
            _certificate = certificate;
            _commonString = string.Format("{0}/{1}",
              ExtractCommonName(_certificate.Subject),
              ExtractCommonName(_certificate.Issuer));
            _csp = null;
            _pinRetries = 0;
            _reader = null;
            _serialNumber = null;
            _smartCardLibrary = null;
        }
        #endregion Constructors

        public string Reader
        {
            get { return _reader; }
            set { _reader = value; }
        }
        public IKnownSmartCards CardType
        {
            get { return _cardType; }
            set { _cardType = value; }
        }
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }
        public string CommonString
        {
            get { return _commonString; }
            set { _commonString = value; }
        }
        public string CSP
        {
            get { return _csp; }
            set { _csp = value; }
        }
        public int PinRetries
        {
            get { return _pinRetries; }
            set { _pinRetries = value; }
        }
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }
        public string SmartCardLibrary
        {
            get { return _smartCardLibrary; }
            set { _smartCardLibrary = value; }
        }

        public byte[] ATR
        {
            get { return _atr; }
            set { _atr = value; }
        }

        public bool InstallCertificate
        {
            get { return _installCertificate; }
            set { _installCertificate = value; }
        }

        /// <summary>
        /// Resolves the cryptographic service provider for this login info
        /// </summary>
        /// <returns></returns>
        public string ResolveCSP()
        {
            // Reads the CSP from the card type, not the _csp field set through the CSP property;
            // with a null card type, as in a soft-certificate login, this throws
            // NullReferenceException.
            return _cardType.CSP;
        }

        /// <summary>
        /// Extracts the common name from the subject string
        /// </summary>
        /// <param name="subjectString"></param>
        /// <returns></returns>
        public string ExtractCommonName(string subjectString)
        {
            // Returned as an empty string when no attribute starts with cn.
            string retval = string.Empty;
            string token = string.Empty;
            // split subjectString by comas 
            string[] subjectAttributes =
              subjectString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);


            // search for token start with 'cn'
            foreach (string subjectAttribute in subjectAttributes)
            {
                token = subjectAttribute.Trim();

                // Only the first match is used. For "CN=Test User, O=Org" the pieces are "CN=Test
                // User" and "O=Org", and the first gives "Test User".
                if (token.StartsWith("cn", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Drops the first three characters: the attribute name and its equals sign.
                    retval = token.Substring(3);
                    break;
                }
            }

            return retval;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // For a soft-certificate login CardType is null, so this block cannot reach its
            // return, and the error text below is returned.
            try
            {
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_Reader, Reader));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_ATR, SCUtil.FromByteArray(ATR)));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_SerialNumber, SerialNumber));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_PinRetries, PinRetries));
                // Keeps only the text after the last dot of the card type's string form, e.g.
                // "A.B.SomeCard" gives "SomeCard". With no dot, ind is -1 and the whole string is
                // kept.
                int ind = CardType.ToString().LastIndexOf('.');
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_CardType, CardType.ToString().Substring(ind + 1)));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_CardLibrary, SmartCardLibrary));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_Subject, Certificate.Subject));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_Issuer, Certificate.Issuer));
                sb.AppendLine(string.Format(Properties.Strings.LoginInfo_ToString_InstallCertificate, InstallCertificate.ToString()));

                return sb.ToString();
            }
            catch
            {
                // needed for debugging and error logging
                return Properties.Strings.LoginInfo_ToString_Error;
            }
        }

        #region PKCS11
        private void PKCS11Information()
        {
            // These defaults remain when the query is skipped, and for any value the manager had
            // not yet supplied when it threw.
            _pinRetries = -1;
            _serialNumber = string.Empty;

            // Both a reader name and a PKCS#11 library are needed to query the token; without
            // either, the defaults stay.
            if (string.IsNullOrEmpty(_reader) || string.IsNullOrEmpty(_smartCardLibrary))
            { }
            else
            {
                // Exceptions go only to debug output and are not rethrown, so construction
                // succeeds even when the token cannot be read.
                try
                {
                    PKCS11Manager pkcs11Manager = new PKCS11Manager();
                    pkcs11Manager.SmartCardLibrary = _smartCardLibrary;
                    pkcs11Manager.LoadTokenInfo(_reader);
                    _pinRetries = pkcs11Manager.PinRetries;
                    _serialNumber = pkcs11Manager.SerialNumber;
                }
                catch (Exception ex)
                { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }
        #endregion
    }
}
