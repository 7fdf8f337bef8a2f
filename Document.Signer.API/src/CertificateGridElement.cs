/*
 * Wraps one certificate with its display fields, validity flag, details and login data so that it
 * can be bound as a row of a DataGridView. The public property names double as column names, so
 * the constants and the string cases in GetLocalizedPropertyName must match them exactly. That
 * method supplies each column's header text and leaves blank the columns that carry an icon or
 * object data rather than readable text. The Icon property is computed from the Valid flag, so
 * changing Valid changes the row's icon the next time it is read.
 */
using System;
using System.Drawing;
using Document.Signer.API.Properties;
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
    /// <summary>
    /// Provides access to bindable DataGridView element
    /// </summary>
    public class CertificateGridElement
    {
        #region Contants

        /// <summary>
        /// These values must equal the property names below, so that a lookup by property name in
        /// GetLocalizedPropertyName reaches the right case.
        /// </summary>
        public const string IconPropertyName = "Icon";
        public const string ValidPropertyName = "Valid";
        public const string CertPropertyName = "Cert";
        public const string CertDetailsPropertyName = "CertDetails";
        public const string LoginInfoPropertyName = "LoginInfo";

        #endregion

        #region Fields

        /// <summary>
        /// Ime korisnika
        /// </summary>
        private string _name;
        /// <summary>
        /// Ime izdavaoca
        /// </summary>
        private string _issuer;
        /// <summary>
        /// Maticni broj
        /// </summary>
        private string _companyTaxId;
        /// <summary>
        /// Pib
        /// </summary>
        private string _legalId;
        /// <summary>
        /// Validity as set by whoever builds the element; it is separate from CertDetails.Valid and
        /// is the only flag the Icon property reads.
        /// </summary>
        private bool _valid;
        private X509Certificate2 _cert;
        /// <summary>
        /// Detalji o sertifikatu
        /// </summary>
        private CertDetails _certDetails;
        /// <summary>
        /// Obavezni detalji za login na pametnu karicu
        /// </summary>
        private LoginInfo _loginInfo;

        #endregion

        #region Properties

        /// <summary>
        /// Recomputed on each read: a false Valid gives the revoked icon and a true one gives the
        /// normal 16x16 certificate icon. There is no setter because the value follows Valid.
        /// </summary>
        public Icon Icon
        {
            get
            {
                if (!_valid)
                    return Resources.certificate_revoked;
                return Resources.certificate16x16;
                
            }
        }
        public string Name { get { return _name; } set { _name = value; } }
        public string Issuer { get { return _issuer; } set { _issuer = value; } }
        public string CompanyTaxId { get { return _companyTaxId; } set { _companyTaxId = value; } }
        public string LegalId { get { return _legalId; } set { _legalId = value; } }
        public bool Valid { get { return _valid; } set { _valid = value; } }
        public X509Certificate2 Cert { get { return _cert; } set { _cert = value; } }
        public CertDetails CertDetails { get { return _certDetails; } set { _certDetails = value; } }
        /// <summary>
        /// Read-only, so the login data can only be supplied through the constructor.
        /// </summary>
        public LoginInfo LoginInfo { get { return _loginInfo; } }

        #endregion

        #region Constructors

        public CertificateGridElement(string name, string issuer, string companyTaxId, string legalId, bool valid, X509Certificate2 cert, CertDetails certDetails, LoginInfo loginInfo)
        {
            _name = name;
            _issuer = issuer;
            _companyTaxId = companyTaxId;
            _legalId = legalId;
            _valid = valid;
            _cert = cert;
            _certDetails = certDetails;
            _loginInfo = loginInfo;
        }

        #endregion

        #region Public_Methods_Static

        /// <summary>
        /// Lokalizuje imena property-a
        /// </summary>
        /// <param name="propertyName">Ime property za lokalizaciju</param>
        /// <returns>Lokalizovno ime property-a</returns>
        public static string GetLocalizedPropertyName(string propertyName)
        {
            // Unknown names throw instead of returning a default, so every public property that
            // becomes a column needs a case here. "Name", "Issuer", "CompanyTaxId" and "LegalId"
            // are plain literals and must be kept in step with those property names by hand.
            switch (propertyName)
            {
                // Columns that show an icon or carry objects get an empty header.
                case (IconPropertyName):
                    return string.Empty;
                case ("Name"):
                    return Strings.CertificateGridElemet_Name;
                case ("Issuer"):
                    return Strings.CertificateGridElemet_Issuer;
                case ("CompanyTaxId"):
                    return Strings.CertificateGridElemet_CompanyTaxId;
                case ("LegalId"):
                    return Strings.CertificateGridElemet_LegalId;
                case (ValidPropertyName):
                    return string.Empty;
                case (CertPropertyName):
                    return string.Empty;
                case (CertDetailsPropertyName):
                    return string.Empty;
                case (LoginInfoPropertyName):
                    return string.Empty;
                default:
                    throw new Exception("Property does not exist");
            }
        }

        #endregion

        #region Public_Methods_Overrided

        /// <summary>
        /// Vraca ime kao ToString()
        /// </summary>
        public override string ToString()
        {
            // Uses the holder name as the element's text, which is null when the constructor was
            // given null.
            return _name;
        }

        #endregion
    }
}
