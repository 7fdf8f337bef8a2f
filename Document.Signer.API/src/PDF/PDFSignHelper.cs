/*
 * Holds XML-serializable settings for a signature (time-stamp server, captions, placement and
 * background image), with SignatureConfig as the root that is read from or written to a file, and
 * SignerPdf, which wraps a SignerManager and a PKCS11Manager for signing files with a card reader.
 * The constructor stores the library path and reader name and may switch the culture. Sign and
 * SignXml forward to SignerManager together with that library path, then copy back the certificate
 * the manager used. Login and SmartCardSerialNumber go through the PKCS11Manager and turn any
 * exception into false or null. ResultDescription maps result codes to localized strings.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Document.Signer.API.Properties;

namespace Document.Signer.API.PDF
{
    /// <summary>
    /// The required flag is written as an XML attribute and the URL as an element. A config that
    /// omits the URL element keeps the default, which is only a scheme prefix with no host.
    /// </summary>
    [Serializable()]
    public class TimeStampServer
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public bool required = false;
        [System.Xml.Serialization.XmlElement(ElementName = "timeStampServerUrl")]
        public string timeStampServerUrl = "http://";
    }

    /// <summary>
    /// All text fields default to null, so any element missing from the XML stays null after Load;
    /// autoText and showTimestamp default to true.
    /// </summary>
    [Serializable()]
    public class TextAndTitles
    {
        [System.Xml.Serialization.XmlElement(ElementName = "authorName")]
        public string authorName = null;
        [System.Xml.Serialization.XmlElement(ElementName = "header")]
        public string header = null;
        [System.Xml.Serialization.XmlElement(ElementName = "signerCaption")]
        public string signerCaption = null;
        [System.Xml.Serialization.XmlElement(ElementName = "signerInfo")]
        public string signerInfo = null;
        [System.Xml.Serialization.XmlElement(ElementName = "algorithmCaption")]
        public string algorithmCaption = null;
        [System.Xml.Serialization.XmlElement(ElementName = "algorithmInfo")]
        public string algorithmInfo = null;
        [System.Xml.Serialization.XmlElement(ElementName = "reason")]
        public string reason = null;
        [System.Xml.Serialization.XmlElement(ElementName = "autoText")]
        public bool autoText = true;
        [System.Xml.Serialization.XmlElement(ElementName = "showTimestamp")]
        public bool showTimestamp = true;
    }

    /// <summary>
    /// Offsets and sizes default to 0, while autoPosition and autoSize default to true, so a config
    /// that omits every element keeps those zero values alongside both auto flags set.
    /// </summary>
    [Serializable()]
    public class Appearance
    {
        [System.Xml.Serialization.XmlElement(ElementName = "offsetX")]
        public int offsetX = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "offsetY")]
        public int offsetY = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "width")]
        public int width = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "height")]
        public int height = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "printVisible")]
        public bool printVisible = true;
        [System.Xml.Serialization.XmlElement(ElementName = "autoPosition")]
        public bool autoPosition = true;
        [System.Xml.Serialization.XmlElement(ElementName = "autoSize")]
        public bool autoSize = true;
        [System.Xml.Serialization.XmlElement(ElementName = "toggleNoView")]
        public bool toggleNoView = false;
        [System.Xml.Serialization.XmlElement(ElementName = "showOnAllPages")]
        public bool showOnAllPages = false;
    }

    /// <summary>
    /// The image path defaults to null and all sizes to 0; customImage and autoStretchBackground
    /// default to true.
    /// </summary>
    [Serializable()]
    public class BackgroundImage
    {
        [System.Xml.Serialization.XmlElement(ElementName = "filePath")]
        public string filePath = null;
        [System.Xml.Serialization.XmlElement(ElementName = "stretchWidth")]
        public int stretchWidth = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "stretchHeight")]
        public int stretchHeight = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "width")]
        public int width = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "height")]
        public int height = 0;
        [System.Xml.Serialization.XmlElement(ElementName = "customImage")]
        public bool customImage = true;
        [System.Xml.Serialization.XmlElement(ElementName = "autoStretchBackground")]
        public bool autoStretchBackground = true;
    }

    /// <summary>
    /// Root of the settings file: the document element must be named "signature" for Load to accept
    /// it.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot(ElementName = "signature", IsNullable = false)]
    public class SignatureConfig
    {

        [System.Xml.Serialization.XmlElement(ElementName = "TimeStampServer")]
        public TimeStampServer timeStampServer = null;

        /// <summary>
        /// Serialized as an attribute on the root element, separate from the required attribute
        /// inside TimeStampServer.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public bool required = false;

        /// <summary>
        /// Defaults to true, so a config without an Invisible element deserializes as invisible.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "Invisible")]
        public bool invisible = true;

        [System.Xml.Serialization.XmlElement(ElementName = "TextAndTitles")]
        public TextAndTitles textAndTitles = null;

        [System.Xml.Serialization.XmlElement(ElementName = "Appearance")]
        public Appearance appearance = null;

        [System.Xml.Serialization.XmlElement(ElementName = "BackgroundImage")]
        public BackgroundImage backgroundImage = null;

        /// <summary>
        /// A missing file makes the FileStream constructor throw before the try block, so there is
        /// nothing open to close in that case. A new XmlSerializer is built on every call.
        /// </summary>
        public static SignatureConfig Load(string fileName) {
            // The stream is closed also when the XML is malformed and deserializing throws.
            System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(SignatureConfig));
            SignatureConfig result;
            try { result = (SignatureConfig)xs.Deserialize(fs); }
            finally { fs.Close(); }
            return result;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, so the previous
        /// contents are replaced by the serialized object.
        /// </summary>
        public static void Save(string fileName, SignatureConfig obj) {
            System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(SignatureConfig));
            xs.Serialize(fs, obj);
            fs.Close();
        }
    }

    /// <summary>
    /// Each instance owns its own SignerManager and PKCS11Manager, so the state held in them, such
    /// as the selected certificate and time-stamp URL, is not shared between instances.
    /// </summary>
    public class SignerPdf
    {
        /// <summary>
        /// Set either through CurrentCertificate or refreshed from the manager after Sign or
        /// SignXml.
        /// </summary>
        private X509Certificate2 _certificate;
        private string _library = null;
        private SignerManager _signerManager = new SignerManager();
        private PKCS11Manager _pkcs11Manager = new PKCS11Manager();
        private string _realReaderName = "";

        /// <summary>
        /// The culture is changed only for a non-null, non-empty value. The reader name is kept
        /// both locally, for RealReaderName, and in the manager.
        /// </summary>
        public SignerPdf(string pkcs11Library, string realReaderName, string culture)
        {
            _library = pkcs11Library;
            _realReaderName = realReaderName;
            if (!string.IsNullOrEmpty(culture))
            {
                GlobalizationHelper.SetCulture(culture);
            }
            _signerManager.RealReaderName = realReaderName;
        }

        /// <summary>
        /// No local copy is kept; reads and writes go straight to the SignerManager.
        /// </summary>
        public string TimeStampUrl
        {
            get
            {
                return _signerManager.TimeStampUrl;
            }
            set
            {
                _signerManager.TimeStampUrl = value;
            }
        }

        public X509Certificate2 CurrentCertificate
        {
            get { return _certificate; }
            // The same certificate is stored locally and handed to the manager as its selected
            // certificate in one assignment.
            set { _signerManager.SelectedCertificate = (_certificate = value); }
        }

        public string RealReaderName
        {
            get { return _realReaderName; }
        }

        /// <summary>
        /// The library path is assigned and token info reloaded on every read. Any exception from
        /// either step returns null, so callers cannot tell a failure apart from a card that
        /// reports no serial number.
        /// </summary>
        public string SmartCardSerialNumber
        {
            get
            {
                try
                {
                    _pkcs11Manager.SmartCardLibrary = _library;
                    _pkcs11Manager.LoadTokenInfo();
                    return _pkcs11Manager.SerialNumber;
                }
                catch
                {
                    return null;
                }
            }
        }

        public string[] EnumCardReaders(bool onlyWithCardPresent)
        {
            return _signerManager.EnumCardReaders(onlyWithCardPresent);
        }

        /// <summary>
        /// The result code is returned as is. If the manager holds a certificate afterwards, even
        /// after a failed call, the local certificate is replaced with a converted copy; if it
        /// holds none, the previous value stays.
        /// </summary>
        public ResultCode Sign(string inFilePath, string outFilePath, string pin,
        bool pdfDocument, bool ignoreChainValidation)
        {
            ResultCode result = _signerManager.Sign(inFilePath, outFilePath,
                pin, _library, pdfDocument, ignoreChainValidation);
            if (_signerManager.CurrentCertificate != null)
                _certificate = _signerManager.CurrentCertificate.ToX509Certificate2(false);
            return result;
        }

        /// <summary>
        /// Same flow as Sign but without the PDF and chain-validation flags; the certificate is
        /// refreshed the same way.
        /// </summary>
        public ResultCode SignXml(string inFilePath, string outFilePath, string pin)
        {
            ResultCode result = _signerManager.SignXml(inFilePath, outFilePath,
                pin, _library);
            if (_signerManager.CurrentCertificate != null)
                _certificate = _signerManager.CurrentCertificate.ToX509Certificate2(false);
            return result;
        }

        /// <summary>
        /// Two separate try blocks: a failure while opening the session and a failure during login
        /// both give false, and otherwise the manager's own login answer is returned.
        /// </summary>
        public bool Login(string pin)
        {
            try
            {
                _pkcs11Manager.SmartCardLibrary = _library;
                _pkcs11Manager.OpenSession();
            }
            catch
            {
                return false;
            }
            try
            {
                return _pkcs11Manager.Login(pin);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Translates a result code into a localized message from the resource strings. Each listed
        /// code has its own string, and any code without a case gets an empty string.
        /// </summary>
        public string ResultDescription(ResultCode resultCode)
        {
            switch (resultCode)
            {
                case ResultCode.InstanceCommonObjects_Exception:
                    return Strings.SBBox_InstanceCommonObjects;
                case ResultCode.SetKeyContext_Exception:
                    return Strings.SignerManagerSetKeyContext;
                case ResultCode.SetPKCS11Storage_Exception:
                    return Strings.SBBox_SetPkcs11Storage;
                case ResultCode.ReaderNotExist:
                    return Strings.SBBox_ReaderNoExist;
                case ResultCode.MoreThanOneReader:
                    return Strings.SBBox_MoreThanOneReader;
                case ResultCode.OpenStorage_Exception:
                    return Strings.SBBox_OpenStorage;
                case ResultCode.OpenSession_Exception:
                    return Strings.SBBox_OpenSession;
                case ResultCode.Login_Exception:
                    return Strings.SBBox_LoginError;
                case ResultCode.PIN_Locked:
                    return Strings.LoginKom_PinLocked;
                case ResultCode.CertificateNotExist:
                    return Strings.SBBox_Pkcs11StorageCertificateNotExist;
                case ResultCode.ReadFile_Exception:
                    return Strings.SignerManager_ReadFileError;
                case ResultCode.Signing_Failed:
                    return Strings.SignerManager_ErrorSigning;
                case ResultCode.WriteSignedFile_Exception:
                    return Strings.SignerManager_WriteFileError;
                case ResultCode.Signing_ChainFailed:
                    return Strings.Error_B0209;
                case ResultCode.General_Exception:
                    return Strings.SBBox_GeneralError;
                // Every code not listed above, whatever its meaning, ends up here and yields an
                // empty string rather than an exception.
                default:
                    return "";
            }
        }
    }
}
