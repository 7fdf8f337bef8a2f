/*
 * Signs PDF, XML and other files with a smart card certificate reached through a PKCS#11 library,
 * or, for PDF with one particular library, through the Windows personal certificate store, using
 * SecureBlackbox. Callers set SelectedCertificate, RealReaderName and optionally TimeStampUrl,
 * then call Sign or SignXml. SetCertificatePKCS11Storage opens the token and logs in, leaving
 * _certPKCS11Storage open; the signing code then picks _certificate from it and closes the storage
 * in its finally block. PDF signing rewrites a temporary copy that reaches outFilePath only on
 * success, other files get a detached signature, and outcomes come back as ResultCode values with
 * details logged through TraceLogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections;
using Document.Signer.API.PDF;
using System.Windows.Forms;
using System.Globalization;
using SBWinCertStorage;
using SBPDFSecurity;
using SBPDF;
using SBX509;
using SBUtils;
using SBPublicKeyCrypto;
using System.Net;
using SBHTTPSClient;
using SBHTTPTSPClient;
using SBPKCS11CertStorage;
using SBPKCS11Base;
using System.Threading;
using SBCustomCertStorage;
using SBPAdES;




using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;


using SBXMLSec;
using SBXMLUtils;
using SBXMLTransform;
using Document.Signer.API;
using SBXMLSig;
using SBOCSPClient;
using SBCRL;
using SBMessages;
using SBCertValidator;
using SBCryptoProvPKCS11;

using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using SBXMLDefs;
using SBXMLCore;
using SBRandom;
using SBXMLAdES;

using SBHTTPCRL;
using SBHTTPOCSPClient;
using SBHTTPCertRetriever;




namespace Document.Signer.API.PDF
{
    /// <summary>
    /// Keeps the state of one signing run in fields shared by the public entry points, the PKCS#11
    /// helpers and the XAdES event handlers, so concurrent calls on one instance would overwrite
    /// each other's certificate, storage and output path.
    /// </summary>
    public class SignerManager {
        /// <summary>
        /// File name of the signature configuration, looked up in the application base directory by
        /// InstanceCommonObjects.
        /// </summary>
        private const string PDF_SIGN_CONFIG = "signature.xml";
        /// <summary>
        /// Loaded only by InstanceCommonObjects; SetSignatureElements reads it for the
        /// visible-signature widget settings.
        /// </summary>
        private SignatureConfig _configPdfSign;
        /// <summary>
        /// Image bytes for a custom widget background, read only when the configuration asks for a
        /// visible signature with a custom image; otherwise it stays null.
        /// </summary>
        private byte[] _backgroundImage = null;

        private TElPDFPublicKeySecurityHandler _publicKeyHandler = null;
        /// <summary>
        /// Signing certificate in use. It starts as an empty certificate object and is replaced by
        /// the PKCS#11 selection code or by GetCertificateFromStore; the signing methods read it
        /// after selection.
        /// </summary>
        private TElX509Certificate _certificate = null;
        private TElWinCertStorage _systemStore = null;
        private TElMemoryCertStorage _certStorage = null;
        /// <summary>
        /// Created anew by each SetCertificatePKCS11Storage call and left open on success; each of
        /// its callers closes it in its own finally block.
        /// </summary>
        private TElPKCS11CertStorage _certPKCS11Storage = null;
        private TElHTTPSClient _httpClient = null;
        private TElHTTPTSPClient _tspClient = null;
        /// <summary>
        /// When non-empty, PDF and XML signing attach an HTTP time-stamp client pointed at this
        /// URL.
        /// </summary>
        private string _timeStampServerUrl = null;
        /// <summary>
        /// Must equal the PKCS#11 slot description of the reader holding the card;
        /// SetCertificatePKCS11Storage skips every slot whose description differs.
        /// </summary>
        private string _realReaderName = null;
        /// <summary>
        /// Certificate chosen by the caller, matched by issuer and serial number in the PKCS#11
        /// paths and by issuer, subject and serial number in the Windows store path.
        /// </summary>
        private X509Certificate2 _selectedCertificate = null;
        private string _inFilePath = null;
        /// <summary>
        /// Set by SignXml before signing; the XAdES store and retrieve handlers place and look up
        /// their side files in the directory of this path.
        /// </summary>
        private string _outFilePath = null;

        /// <summary>
        /// Sets the library license key before the PDF modules are initialized, then registers the
        /// HTTP CRL, OCSP and certificate retriever factories so revocation data and certificates
        /// can be fetched over HTTP while chains are validated.
        /// </summary>
        public SignerManager() {

            SBUtils.__Global.SetLicenseKey("YOUR-SECUREBLACKBOX-LICENSE-KEY");
            SBPDF.__Global.Initialize();
            SBPDFSecurity.__Global.Initialize();
            SBHTTPCRL.__Global.RegisterHTTPCRLRetrieverFactory();
            SBHTTPOCSPClient.__Global.RegisterHTTPOCSPClientFactory();
            SBHTTPCertRetriever.__Global.RegisterHTTPCertificateRetrieverFactory();

            // Fresh objects per instance; _certificate stays an empty certificate until a
            // selection step replaces it.
            _certStorage = new TElMemoryCertStorage();
            _certificate = new TElX509Certificate();
            _systemStore = new TElWinCertStorage();
            _httpClient = new TElHTTPSClient();
            _tspClient = new TElHTTPTSPClient();

            
            
        }


        /// <summary>
        /// Read when Sign or SignXml runs, so it has to be set before the call; null or empty means
        /// no time stamp is requested.
        /// </summary>
        public string TimeStampUrl
        {
            get { return _timeStampServerUrl; }
            set { _timeStampServerUrl = value; }
        }

        /// <summary>
        /// Set before a PKCS#11 signing call; it is compared with slot descriptions, not with
        /// reader names from EnumCardReaders by any other rule than string equality.
        /// </summary>
        public string RealReaderName
        {
            get { return _realReaderName; }
            set { _realReaderName = value; }
        }

        /// <summary>
        /// Returns whichever certificate the last selection step stored, or the empty certificate
        /// created by the constructor if no selection ran yet.
        /// </summary>
        public TElX509Certificate CurrentCertificate {
            get {
                return _certificate;
            }
        }
        
        /// <summary>
        /// Must be set before Sign takes the Windows store path, which compares against it; the
        /// PKCS#11 paths fall back to the first signing-capable certificate when it is null or not
        /// found.
        /// </summary>
        public X509Certificate2 SelectedCertificate
        {
            get 
            {
                return _selectedCertificate; 
            
            }
            set { _selectedCertificate = value; }
        }

        /// <summary>
        /// Changes both the formatting culture and the UI culture of the calling thread only; an
        /// unknown culture name makes the CultureInfo constructor throw.
        /// </summary>
        public  void SetCulture(string culture) {
            CultureInfo cInfo = new CultureInfo(culture);
            Thread.CurrentThread.CurrentCulture = cInfo;
            Thread.CurrentThread.CurrentUICulture = cInfo;
        }



        /// <summary>
        /// Vrši digitalno potpisivanje PDF sa selektovanim parametrima i zadatim sertifikatom.
        /// </summary>
        /// <param name="inFilePath">Putanja do PDF fajla koji se potpisuje.</param>
        /// <param name="outFilePath">Putanja gde se snima potpisana verzija PDF fajla.</param>
        public void Sign(string inFilePath, string outFilePath) {

            // Works on a temporary copy so the input file is not opened for writing: the copy is
            // opened read-write, the signature is added and saved back into it, and only after
            // success is it copied over outFilePath. Errors are rethrown to the caller rather than
            // mapped to a ResultCode.
            string tempInFilePath = Path.GetTempFileName();
            bool eventHandled = false;

            try
            {
                TElPDFDocument fDoc = new TElPDFDocument();

                File.Copy(inFilePath, tempInFilePath, true);
                // The stream needs write access because closing the document with true saves the
                // new signature into this same stream.
                FileStream fs = new FileStream(tempInFilePath, FileMode.Open, FileAccess.ReadWrite);

                try
                {
                    fDoc.Open(fs);

                    try
                    {
                        // Encrypted documents are rejected before any signature field is added.
                        if (fDoc.Encrypted)
                            throw new Exception("The document is encrypted and cannot be signed");

                        // AddSignature returns the index of the new signature, which
                        // get_Signatures turns into the signature object to configure.
                        int newSigPosition = fDoc.AddSignature();
                        TElPDFSignature newSig = fDoc.get_Signatures(newSigPosition);

                        SetSignatureElements(newSig);

                        // Set only after every step succeeded; the finally block passes it to
                        // Close, so a failure closes the document without saving the new
                        // signature.
                        eventHandled = true;
                    }
                    finally
                    {
                        // Close runs before Dispose, and the file stream is closed only after
                        // both, by the enclosing finally.
                        fDoc.Close(eventHandled);
                        fDoc.Dispose();
                    }
                }
                finally
                {
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                // On any failure the temporary copy is removed, a failed deletion is only traced,
                // and the original exception goes back to the caller.
                eventHandled = false;
                
                try
                {
                    File.Delete(tempInFilePath);
                }
                catch { Trace.WriteLine(ex.Message); }
                
                throw ex;
            }
            //end PDF Signing
            
            if(eventHandled)
                File.Copy(tempInFilePath, outFilePath, true);
            else
            {
                throw new Exception("Signing failed");
            }

            // The temporary copy is removed only after it has been copied to the output.
            File.Delete(tempInFilePath);
        }




        /// <summary>
        /// Nova fja za potpisivanje
        /// </summary>
        public ResultCode Sign(string inFilePath, string outFilePath, string pin, string library, bool pdfDocument,bool ignoreChainValidation)
        {
            
            //Check if input is pdf document or other file type
            if (pdfDocument)
            {
                // Becomes true only after fDoc.Close(true) returns; it decides whether the temp
                // copy is copied to outFilePath, whether the finally block deletes the temp copy
                // early, and whether Ok or Signing_Failed is returned.
                bool eventHandled = false;

                TElPDFDocument fDoc = new TElPDFDocument();

                // The temp copy is what gets opened and rewritten, so a failure leaves inFilePath
                // untouched and outFilePath is written only by the copy after success.
                string tempInFilePath = Path.GetTempFileName();
                File.Copy(inFilePath, tempInFilePath, true);
                FileStream fs = new FileStream(tempInFilePath, FileMode.Open, FileAccess.ReadWrite);

                
                try
                {
                    fDoc.Open(fs);

                    //add signature
                    int newSigPosition = fDoc.AddSignature();
                    TElPDFSignature newSig = fDoc.get_Signatures(newSigPosition);

                    newSig.ExtraSpace = 16240;
                    // SetSignatureElements below assigns SigningTime again with a fresh UTC time.
                    newSig.SigningTime = DateTime.UtcNow;
                                       

                    // The advanced handler performs the PAdES signing; its OnCertValidatorPrepared
                    // event lets Handler_OnCertValidatorPrepared configure each chain validator
                    // before it is used.
                    TElPDFAdvancedPublicKeySecurityHandler sh = new TElPDFAdvancedPublicKeySecurityHandler();
                    sh.OnCertValidatorPrepared += Handler_OnCertValidatorPrepared;
                    
                    try
                    {
                        SetSignatureElements(newSig);

                        // The handler is attached after SetSignatureElements, and the CustomName
                        // line further down reaches this same handler through get_Signatures.
                        newSig.Handler = sh;
                        
                        TElMemoryCertStorage cs = new TElMemoryCertStorage();

                        // Any library other than the one reported by RSIdSmartCard goes through
                        // PKCS#11 with the given PIN; that one library instead uses the Windows
                        // personal store, where the PIN is put on the certificate's key material.
                        if (string.Compare(library, (new RSIdSmartCard()).SmartCardLibrary) != 0)
                        {

                            
                            // Opens the token and logs in; on a non-Ok result the finally blocks
                            // below still dispose the handler and the document and delete the temp
                            // copy.
                            ResultCode certResult = SetCertificatePKCS11Storage(pin, library);
                            if (certResult != ResultCode.Ok)
                            {
                                
                                return certResult;
                            }
                            
                            // Selection reads _certPKCS11Storage, so it must follow the successful
                            // open and login above.
                            SetSigningCertificateFromPKCS11Storage();
                            cs.Options = 1;
                            cs.Add(_certificate, false);
                        }
                        else
                        {
                            // Replaces the empty storage created above; the result is null when no
                            // certificate in the personal store matches SelectedCertificate.
                            cs = SetSigningCertificateFromWinStorage(pin);
                        }
                       

                        sh.CertStorage = cs;
                        sh.PAdESSignatureType = TSBPAdESSignatureType.pastEnhanced;
                        // Together with the HTTP factories registered in the constructor,
                        // revocation data for the chain is gathered during signing, and the next
                        // lines put it into the Adobe revocation attribute.
                        sh.AutoCollectRevocationInfo = true;

                        sh.ForceCompleteChainValidation = false;
                        sh.IncludeRevocationInfoToAdbeAttribute = true;

                        // The caller's flag decides whether chain validation errors stop the
                        // signing; when they do, they surface as a handler error mapped to
                        // Signing_ChainFailed or Signing_Failed below.
                        if (ignoreChainValidation)
                        {
                            sh.IgnoreChainValidationErrors = true;
                        }
                        else
                        {
                            sh.IgnoreChainValidationErrors = false;
                        }

                        // Sets the filter name written for the signature on the handler assigned
                        // above.
                        fDoc.get_Signatures(newSigPosition).Handler.CustomName = "Adobe.PPKLite";

                        //Time Stamp stuff
                        if (!string.IsNullOrEmpty(TimeStampUrl))
                        {
                            // Both clients live only for this call and are disposed in the nested
                            // finally blocks after the document has been closed.
                            TElHTTPSClient httpsClient = new TElHTTPSClient();

                            try
                            {
                                TElHTTPTSPClient tspClient = new TElHTTPTSPClient();
                                
                                try
                                {
                                    tspClient.HTTPClient = httpsClient;
                                    tspClient.URL = TimeStampUrl;
                                    sh.TSPClient = tspClient;

                                    // Closing with true saves the document and produces the
                                    // signature, so the time stamp is requested during this call
                                    // and handler errors are thrown from here.
                                    fDoc.Close(true);
                                    eventHandled = true;
                                }
                                catch (Exception ex1) when (!(ex1 is SBPDFSecurity.EElPDFPublicKeySecurityHandlerError))
                                {
                                    // An error inside the timestamp block, other than a handler
                                    // error that is reported below as it is without a timestamp,
                                    // is only logged. eventHandled stays false, so no output file
                                    // is written and the method returns Signing_Failed.
                                    TraceLogger.LogException("Document sign general error.", ex1);
                                }
                                finally
                                {
                                    tspClient.Dispose();
                                }
                            }
                            catch (Exception ex2) when (!(ex2 is SBPDFSecurity.EElPDFPublicKeySecurityHandlerError))
                            {
                                // Catches only errors other than handler errors, for example from
                                // creating the time-stamp client; eventHandled stays false, so the
                                // result is Signing_Failed.
                                TraceLogger.LogException("Sign general error.", ex2);
                            }
                            finally
                            {
                                httpsClient.Dispose();
                            }

                        }//kraj Time Stamp stvari
                        else
                        {
                            // Without a time-stamp URL the document is saved and signed directly.
                            fDoc.Close(true);
                            eventHandled = true;
                        }

                    }
                    catch (SBPDFSecurity.EElPDFPublicKeySecurityHandlerError pke)
                    {
                        // The code is logged with its text from MapSignError; only 721417 gets its
                        // own result, every other handler error becomes Signing_Failed.
                        TraceLogger.Log("Error #" + pke.ErrorCode + " occured while signing: " + MapSignError(pke.ErrorCode));
                        switch (pke.ErrorCode)
                        {
                            case 721417:
                                {
                                    return ResultCode.Signing_ChainFailed;
                                }

                            default:
                                return ResultCode.Signing_Failed;

                        }

                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogException("Sign general error.", ex);
                        return ResultCode.Signing_Failed;

                    }
                    finally
                    {
                        // Runs before the outer finally, so the handler is disposed and the token
                        // storage closed before the document is disposed; the outer finally closes
                        // the storage again, which covers failures outside this try.
                        sh.Dispose();

                        if (_certPKCS11Storage != null)
                            _certPKCS11Storage.Close();
                    }

                    // The copy happens while fs is still open, before the outer finally closes it.
                    if (eventHandled)
                    {
                        File.Copy(tempInFilePath, outFilePath, true);
                    }

                }
                catch (Exception ex)
                {
                    // Catches failures outside the handler block, such as opening the PDF or
                    // copying the result, and maps them to General_Exception.
                    TraceLogger.LogException("Sign general error.", ex);

                    return ResultCode.General_Exception;
                }
                finally
                {
                    fDoc.Dispose();
                    fs.Close();

                    if (_certPKCS11Storage != null)
                        _certPKCS11Storage.Close();
                    // A failure returns from inside the try, so the temporary copy goes here too.
                    if (!eventHandled)
                        try { File.Delete(tempInFilePath); } catch { }
                }

                //end PDF Signing

                try
                {
                    // On success the temp copy is deleted here, after fs was closed in the finally
                    // block; a failed deletion is logged without changing the result.
                    File.Delete(tempInFilePath);
                }
                catch (Exception ex)
                {
                    TraceLogger.LogException("Can not delete temporary file.", ex);
                }

                if (eventHandled)
                {
                    return ResultCode.Ok;
                }
                else
                {
                    return ResultCode.Signing_Failed;
                }
            }
            else
            {
               //binary file signing
                return SignBinaryFile(pin, library, inFilePath, outFilePath); 
            }
        }


        /// <summary>
        /// Builds an XAdES signature over the root element of the XML file with a certificate from
        /// the PKCS#11 token and writes the signed document to outFilePath. Certificates, CRLs and
        /// OCSP responses that the XAdES signer stores go to side files next to outFilePath through
        /// the OnStore handlers. Failures return a ResultCode instead of throwing.
        /// </summary>
        public ResultCode SignXml(string inFilePath, string outFilePath, string pin,
            string library)
        {
            TElXMLDOMDocument doc = new TElXMLDOMDocument();

            FileStream fs = null;
            try {
                fs = new FileStream(inFilePath, FileMode.Open, FileAccess.Read);


                doc.LoadFromStream(fs, "", true);
            }
            catch (Exception e) {
                TraceLogger.LogException(e);
                if (fs != null)
                    fs.Close();
                return ResultCode.Xml_LoadFile_Exception;
            }

            // The stream is closed on both paths, so from here on the document is held in memory
            // only.
            if (fs != null)
                fs.Close();

			// Stored in fields before signing because the store handlers that run during Generate
			// and GenerateSignature need the output directory.
			_inFilePath = inFilePath;
			_outFilePath = outFilePath;

            // The root element is the node that the reference points at and that receives the
            // signature.
            TElXMLDOMNode node = doc.DocumentElement;

            TElXMLSigner signer = new TElXMLSigner();
            TElXAdESSigner xadesSigner = null;

            // Holds only the signing certificate and is handed to the XAdES signer as
            // SigningCertificates.
            TElMemoryCertStorage cs = new TElMemoryCertStorage();
            cs.CRL = null;
            cs.CryptoProviderManager = null;
            cs.Options = 1;
            cs.Tag = null;
            
            try
            {
                // The numeric settings are used as given; the branches below compare SignatureType
                // against 1 and 2 to choose how the reference and the saved document are built.
                signer.SignatureType = 4;
                signer.CanonicalizationMethod = 1;
                signer.SignatureMethodType = 0;
                signer.SignatureMethod = 2;
                signer.MACMethod = 1;

                // When SignatureType is not 1 the signature is saved into node, which therefore
                // has to be an element; otherwise the method stops with
                // Xml_EnvelopedSignature_WrongSelectedNode.
                if ((signer.SignatureType != 1) && (!(node is TElXMLDOMElement)))
                {                                                            

                    return ResultCode.Xml_EnvelopedSignature_WrongSelectedNode;                                        

                }
          

                // A reference list is built and assigned unless SignatureType is 2.
                if (signer.SignatureType != 2)
                {
                    TElXMLReference reference = new TElXMLReference();
                    reference.DigestMethod = 1;
                    
                    if (node == null) {
                        reference.URI = "";
                    }

                    // A document node or a root element gets an empty URI, meaning the whole
                    // document; a nested element with an Id gets "#" plus that Id; any other
                    // nested element is left without a URI for the step below.
                    if (node is TElXMLDOMDocument) {
                        reference.URINode = (node as TElXMLDOMDocument).DocumentElement;
                        reference.URI = "";
                    } else if (node is TElXMLDOMElement) {
                        reference.URINode = node;
                        if (node.ParentNode is TElXMLDOMDocument) reference.URI = ""; else
                            if (!string.IsNullOrEmpty(SBXMLUtils.__Global.GetElementId(node as TElXMLDOMElement))) reference.URI = "#" + SBXMLUtils.__Global.GetElementId(node as TElXMLDOMElement);
                    }

                    // URINode ends up as node whatever the branches above assigned.
                    reference.URINode = node;


                    // Applies only when no URI was chosen and node is an element nested inside
                    // another element without an Id of its own.
                    if (string.IsNullOrEmpty(reference.URI) && (node is TElXMLDOMElement) && (node.ParentNode is TElXMLDOMElement) 
                        && string.IsNullOrEmpty(SBXMLUtils.__Global.GetElementId(node as TElXMLDOMElement))) {

                        // the referenced element does not contain the identifying attribute itself,
                        // so we add a new attribute to the element
                        TElXMLDOMElement elem = node as TElXMLDOMElement;
                        // Example: if SBRndGenerate returns 12345, the element gets Id "id-12345"
                        // and the reference URI becomes "#id-12345".
                        elem.set_AttribStrings("Id", "id-" + SBRandom.__Global.SBRndGenerate(2147483647u).ToString());

                        reference.URI = "#" + elem.get_AttribStrings("Id");
                    }

                    // The walk starts at node itself and URINode was set to node above, so the
                    // first iteration matches and the enveloped-signature transform is added
                    // whenever node is not null; the transform keeps the signature out of the
                    // digest of the element that contains it.
                    if (reference.URINode != null) {                 

                        TElXMLDOMNode parent = node;

                        while (parent != null)
                        {

                            if (reference.URINode == parent)
                            {
                                reference.TransformChain.Add(new TElXMLEnvelopedSignatureTransform());
                                break;
                            }
                            parent = parent.ParentNode;
                        }
                    }

                    // The list holds the single reference built above.
                    TElXMLReferenceList referenceList = new TElXMLReferenceList();
                    referenceList.Add(reference);
                    signer.References = referenceList;
               }
                

                // The XAdES processor is attached to the XML signer so the qualifying properties
                // are produced along with the signature.
                xadesSigner = new TElXAdESSigner();

                signer.XAdESProcessor = xadesSigner;
                xadesSigner.XAdESVersion = 4;

                xadesSigner.PolicyId.SigPolicyId.IdentifierQualifier = 1;
                // Runs for each certificate the XAdES signer validates, enabling system trust and
                // validator logging.
                xadesSigner.OnBeforeCertificateValidate += HandleBeforeCertificateValidate;

                // These handlers write each certificate, CRL and OCSP response to a side file
                // beside the output and return its file name as the URI.
                xadesSigner.OnStoreCertificate += XAdESSigner_OnStoreCertificate;
                xadesSigner.OnStoreCRL += XAdESSigner_OnStoreCRL;
                xadesSigner.OnStoreOCSPResponse += XAdESSigner_OnStoreOCSPResponse;


                // Time stamping is set up only when TimeStampUrl is non-empty.
                if (!string.IsNullOrEmpty(TimeStampUrl))
                {
                    TElHTTPSClient httpsClient = new TElHTTPSClient();
                    TElHTTPTSPClient tspClient = new TElHTTPTSPClient();

                    tspClient.HTTPClient = httpsClient;
                    tspClient.URL = TimeStampUrl;

                    tspClient.URL = TimeStampUrl;
                    tspClient.HashAlgorithm = 28929;

                    xadesSigner.TSPClient = tspClient;
                    // With IgnoreTimestampFailure false, a failed time-stamp request is not
                    // ignored during signing.
                    xadesSigner.IgnoreTimestampFailure = false;
                }

                // The PKCS#11 storage must be open and logged in before
                // SetSigningCertificateFromPKCS11Storage reads it; a non-Ok code is returned as
                // is, and the finally block still closes the storage.
                var result = SetCertificatePKCS11Storage(pin, library);
                if (result != ResultCode.Ok)
                    return result;

                SetSigningCertificateFromPKCS11Storage();

                //add the certificate in the memory store
                cs.Add(_certificate, false);

                //going to add the x509 keyinfo for the signingcertificate
                TElXMLKeyInfoX509Data x509_data = new TElXMLKeyInfoX509Data(false);
                // The key info carries the signing certificate together with its key value, so the
                // key can be found inside the signature itself.
                x509_data.IncludeKeyValue = true;
                x509_data.Certificate = _certificate;
                signer.KeyName = "";

                //add to the signer the keyinfo
                signer.KeyData = x509_data;

                xadesSigner.SigningCertificates = cs;
                // Signing time uses UTC, as in the PDF path.
                xadesSigner.SigningTime = DateTime.UtcNow;

                // Generate runs before the format events are hooked and before the digests are
                // computed; the argument is used as given.
                xadesSigner.Generate(3);

                xadesSigner.QualifyingProperties.XAdESPrefix = "xades";

                // These handlers only change whitespace and line breaks of the saved XML, as shown
                // in FormatElement and FormatText.
                signer.OnFormatElement += FormatElement;
                signer.OnFormatText += FormatText;

                // Digests are updated before GenerateSignature so the signature covers their
                // current values; the update is skipped only for SignatureType 2 with an
                // enveloping object ID set.
                if (signer.SignatureType != 2 || string.IsNullOrEmpty(signer.EnvelopingObjectID))
                    signer.UpdateReferencesDigest();
                
                signer.GenerateSignature();
                // With SignatureType 1 the signature is saved into a fresh document that replaces
                // the loaded one; otherwise it is saved into node inside the loaded document.
                if (signer.SignatureType == 1)
                {
                    doc.Dispose();
                    doc = new TElXMLDOMDocument();
                    try
                    {
                        node = doc;
                        signer.Save(ref node);
                    }
                    catch (Exception e)
                    {
                        TraceLogger.LogException(e);
                        return ResultCode.Signing_Failed;
                    }
                }
                else
                {
                    try
                    {
                        signer.Save(ref node);
                    }
                    catch (Exception e)
                    {
                        TraceLogger.LogException(e);
                        return ResultCode.Signing_Failed;
                    }

                }

                // Whatever document doc now refers to is written; FileMode.Create replaces an
                // existing output file.
                FileStream outStream = null;
                try
                {
                    outStream = new FileStream(_outFilePath, FileMode.Create, FileAccess.ReadWrite);
                    doc.SaveToStream(outStream, 0, "");
                }
                catch (Exception e)
                {
                    TraceLogger.LogException(e);
                    return ResultCode.WriteSignedFile_Exception;
                }
                finally
                {
                    if (outStream != null)
                        outStream.Close();
                }

            }
            catch (SBXMLDefs.EElXMLSecurityError xmle) {
                TraceLogger.LogException(xmle);
                return ResultCode.Signing_Failed;
            }
            catch (Exception e)
            {
                TraceLogger.LogException(e);
                return ResultCode.Signing_Failed;
            }
            finally
            {
                // Key data, signer and XAdES signer are disposed on every path, including the
                // early returns inside the try, and the token storage is closed.
                if (signer.KeyData != null) signer.KeyData.Dispose();

                signer.Dispose();
                if (xadesSigner != null) xadesSigner.Dispose();

                if (_certPKCS11Storage != null)
                    _certPKCS11Storage.Close();
            }

            return ResultCode.Ok;
        }


        /// <summary>
        /// Searches the Windows personal store for the certificate equal to SelectedCertificate by
        /// issuer, subject and serial number, and returns it alone in a new memory storage, or null
        /// when nothing matches.
        /// </summary>
        private TElMemoryCertStorage SetSigningCertificateFromWinStorage(string pin)
        {
            
            TElMemoryCertStorage cs = null;
            TElWinCertStorage myStore = new TElWinCertStorage();
            // The store list is cleared first so only the store named MY is searched.
            myStore.SystemStores.Clear();
            myStore.SystemStores.Add("MY");

            

            for (int cr_Idx = 0; 
                cr_Idx < myStore.Count; 
                cr_Idx ++)
            {
                TElX509Certificate cert_tmp = new TElX509Certificate();

                // A failure on one entry, including a null SelectedCertificate, is swallowed and
                // the loop moves on, which leads to a null result when no entry matches.
                try
                {
                    cert_tmp = myStore.get_Certificates(cr_Idx);

                    X509Certificate2 crt_ = cert_tmp.ToX509Certificate2(false);

                    if (
                        (crt_.Issuer == _selectedCertificate.Issuer)
                        && (crt_.Subject == _selectedCertificate.Subject)
                        && (crt_.SerialNumber == _selectedCertificate.SerialNumber)
                        )
                    {
                        

                        // An empty PIN leaves the PINs of the key material as they are.
                        if (!string.IsNullOrEmpty(pin))
                        {
                            cert_tmp.KeyMaterial.KeyExchangePIN = pin;
                            cert_tmp.KeyMaterial.SignaturePIN = pin;
                        }

                        cs = new TElMemoryCertStorage();
                        cs.Add(cert_tmp, true);
                        // The first matching certificate wins.
                        break;
                    }
                }
                catch(Exception)
                {
                    continue;
                }
            }

            return cs;
        }

        /// <summary>
        /// Picks _certificate from the open PKCS#11 storage. A certificate matching
        /// SelectedCertificate by issuer and serial number is preferred; the loop does not stop at
        /// a match, so the last match is used. Without a match, the first certificate whose key
        /// usage allows both digital signature and non-repudiation is taken, and if none qualifies
        /// _certificate keeps its previous value.
        /// </summary>
        private void SetSigningCertificateFromPKCS11Storage()
        {
					
            //check the certificate and key usage
			int i = 0;
            bool isCertificatePresent = false;
			if(_selectedCertificate != null)
			{
                for (i = 0;  i < _certPKCS11Storage.Count; i++)
				{
					X509Certificate2 crt_ = _certPKCS11Storage.get_Certificates(i).ToX509Certificate2(false);

					if((crt_.Issuer == _selectedCertificate.Issuer) && (crt_.SerialNumber == _selectedCertificate.SerialNumber))
					{
                        isCertificatePresent = true;
						_certificate = _certPKCS11Storage.get_Certificates(i);

					}
				}
			}

            //if certificate is not selected find default certificate
            if (!isCertificatePresent)
            {
                for (i = 0;  i < _certPKCS11Storage.Count; i++) {
                    TElX509Certificate cert = _certPKCS11Storage.get_Certificates(i);

                    // Only certificates that pass the Included & 4 test have their KeyUsage
                    // extension read.
                    if ((cert.Extensions.Included & 4) == 4) {
                        
                        SBX509Ext.TElKeyUsageExtension ext = cert.Extensions.KeyUsage;
                        if (ext.DigitalSignature && ext.NonRepudiation) {
                            _certificate = cert;
                            break;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Called before the XAdES signer validates a certificate: system trust is enabled and the
        /// validator is handed to CertificateValidatorLogForm so its work is logged.
        /// </summary>
        private void HandleBeforeCertificateValidate(object Sender, TElX509Certificate Cert, TElX509CertificateValidator CertValidator) {
            CertValidator.IgnoreSystemTrust = false;
            CertificateValidatorLogForm.Instance.SetupCertificateValidatorLogging(CertValidator);
        }

        /// <summary>
        /// Saves the certificate's encoded bytes to a randomly named file in the output directory
        /// and returns that name through URI. Example: if SBRndGenerate returns 7, the file is
        /// cert-7.cer next to the signed XML.
        /// </summary>
        private void XAdESSigner_OnStoreCertificate(object Sender, TElX509Certificate Cert, ref string URI) {
            byte[] data;
            Cert.SaveToBuffer(out data);

            URI = string.Format("cert-{0}.{1}", SBRandom.__Global.SBRndGenerate(0), "cer");

            // Only the file name goes into URI; the directory comes from _outFilePath, which
            // SignXml sets before signing.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(_outFilePath), URI), data);
        }
        
        /// <summary>
        /// Same scheme as the certificate handler, writing the CRL's encoded bytes to a file named
        /// crl-&lt;number&gt;.crl.
        /// </summary>
        private void XAdESSigner_OnStoreCRL(object Sender, TElCertificateRevocationList CRL, ref string URI) {
            byte[] data;
            CRL.SaveToBuffer(out data);

            URI = string.Format("crl-{0}.{1}", SBRandom.__Global.SBRndGenerate(0), "crl");
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(_outFilePath), URI), data);
        }

        private void XAdESSigner_OnStoreOCSPResponse(object Sender, TElOCSPResponse OCSPResponse, ref string URI) {
            byte[] data = null;
            int size = 0;

            // The first Save call only reports the needed size. The buffer is then
            // allocated to that size and the second call fills it.
            OCSPResponse.Save(ref data, 0, ref size);
            data = new byte[size];

            OCSPResponse.Save(ref data, 0, ref size);

            // Same naming scheme for OCSP responses, with the prefix ocsp and the extension ocsp.
            URI = string.Format("ocsp-{0}.{1}", SBRandom.__Global.SBRndGenerate(0), "ocsp");
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(_outFilePath), URI), data);
        }

        #region XAdES VERIFIER
        /// <summary>
        /// Resolves a certificate URI against the directory of _outFilePath, loads the file with
        /// LoadFromBufferAuto and keeps it only if it matches CertID. Any failure, from a missing
        /// file to a mismatch, ends with Cert null and ReleaseObj false.
        /// </summary>
        private void XAdESVerifier_OnRetrieveCertificate(object Sender, string URI, TElXMLCertID CertID, ref TElX509Certificate Cert, ref bool ReleaseObj) {
            try
            {

                byte[] data = File.ReadAllBytes(Path.GetDirectoryName(_outFilePath) + Path.DirectorySeparatorChar + URI);
                Cert = new TElX509Certificate();

                try
                {
                    Cert.LoadFromBufferAuto(data, 0, data.Length, "");

                    if (!CertID.IsMatch(Cert))
                        throw new Exception("Certificate doesn't match CertID");

                    // ReleaseObj is true only when a matching certificate is handed back.
                    ReleaseObj = true;
                }
                catch
                {
                    // The partly loaded certificate is disposed before the rethrow, so the outer
                    // catch can clear the out values.
                    Cert.Dispose();
                    throw;
                }
            }
            catch
            {
                Cert = null;
                ReleaseObj = false;
            }
        }
        #endregion

        #region Formating Values

        

        /// <summary>
        /// Puts each start tag on a new line indented with Level minus one tabs; the end tag gets
        /// the same indentation only when the element has a child whose NodeType is 1, so other
        /// elements close on the same line. Example: Level 3 gives a newline and two tabs before
        /// the start tag. Level must be at least 1, since a negative count makes the string
        /// constructor throw.
        /// </summary>
        private void FormatElement(object Sender, TElXMLDOMElement Element, int Level, string Path, ref string StartTagWhitespace, ref string EndTagWhitespace)
        {
            StartTagWhitespace = "\n";
            string s = new string('\t', Level - 1);
            StartTagWhitespace += s;
            if (Element.FirstChild != null) {
                bool found = false;
                for (TElXMLDOMNode child = Element.FirstChild; child != null; child = child.NextSibling) {
                    if (child.NodeType == 1) {
                        found = true;
                        break;
                    }
                }
                if (found)
                    EndTagWhitespace = "\n" + s;

            }
        }

        /// <summary>
        /// Breaks text of TextType 1 longer than 64 characters into 64-character lines. Example:
        /// 150 characters become a newline, two lines of 64 and one of 22, each followed by a
        /// newline, then Level minus two tabs so the closing tag lines up. Shorter text and other
        /// text types are left as they are; on the wrapping path Level must be at least 2.
        /// </summary>
        private void FormatText(object Sender, ref string Text, short TextType, int Level, string Path)
        {
            const int max_line_length = 64;

            if (TextType == 1 && Text.Length > max_line_length)
            {
                string src = "\n";

                while (Text.Length > 0)
                {
                    if (Text.Length > max_line_length)
                    {
                        src += Text.Substring(0, max_line_length) + "\n";
                        Text = Text.Remove(0, max_line_length);
                    }
                    else
                    {
                        src += Text + "\n";
                        Text = "";
                    }
                }

                Text = src + new string('\t', Level - 2);
            }
        }
        #endregion

        /// <summary>
        /// Opens the PKCS#11 library named by library, finds the slot for RealReaderName with a
        /// token present, opens a session and logs in with pin. On success _certPKCS11Storage stays
        /// open for the caller to use and close; the failure paths after opening close the storage
        /// and return a specific ResultCode.
        /// </summary>
        private ResultCode SetCertificatePKCS11Storage(string pin, string library)
        {
            TElPKCS11CryptoProvider cryptoProvider = new TElPKCS11CryptoProvider();

            // The field is replaced on every call, so a storage from an earlier call is no longer
            // reachable through it.
            _certPKCS11Storage = new TElPKCS11CertStorage();

            _certPKCS11Storage.CryptoProvider = cryptoProvider;

            try
            {
                _certPKCS11Storage.DLLName = library;
                _certPKCS11Storage.Open();
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Set library and open pkcs11 storage.", ex);
                return ResultCode.OpenStorage_Exception;
            }

            int cnt = _certPKCS11Storage.Module.SlotCount;

            // Zero slots means the library knows no reader, reported as ReaderNotExist.
            if (cnt <= 0)
            {
                _certPKCS11Storage.Close();
                cryptoProvider.Dispose();
                _certPKCS11Storage.Dispose();
                return ResultCode.ReaderNotExist;
            }

            // Stays -1 when no matching slot has a token, and that value is passed to OpenSession
            // as it is.
            int activeSlotID = -1;

            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    // A slot counts only if its description equals RealReaderName exactly.
                    TElPKCS11SlotInfo si = _certPKCS11Storage.Module.get_Slot(i);

                    //if card is not active or can not find info for card is not current reader card
                    if (si == null || si.SlotDescription != _realReaderName)
                    {
                        continue;
                    }

                    // The first matching slot with a token present is taken and the loop ends.
                    if (si.TokenPresent)
                    {
                        if (activeSlotID >= 0)
                        {
                            _certPKCS11Storage.Close();
                            cryptoProvider.Dispose();
                            _certPKCS11Storage.Dispose();
                            TraceLogger.Log("Error - more than one reader with connected cards on library: " + library);
                            return ResultCode.MoreThanOneReader;
                        }

                        activeSlotID = i;

                        //if only one active slot break loop
                        break;
                    }
                }
            }


            //open session
            TElPKCS11SessionInfo sessionInfo;

            try
            {
                // A failure opening the session is logged and mapped to OpenSession_Exception
                // after the storage and provider are released.
                sessionInfo = _certPKCS11Storage.OpenSession(activeSlotID, true);
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Open session.", ex);
                _certPKCS11Storage.Close();
                cryptoProvider.Dispose();
                _certPKCS11Storage.Dispose();

                return ResultCode.OpenSession_Exception;
            }

            //login to card
            try
            {
                // The PIN is sent as given; PKCS#11 errors are mapped below and any other error
                // becomes Login_Exception.
                sessionInfo.Login(1, pin);
            }
            catch (EElPKCS11Error epkcs) {
                TraceLogger.LogException("Login to smart card.", epkcs);

                _certPKCS11Storage.Close();
                cryptoProvider.Dispose();
                _certPKCS11Storage.Dispose();

                // Using the names in GetPKCS11ErrorNameByCode, 164 is CKR_PIN_LOCKED and gives
                // PIN_Locked; 160, 162 and 163 (incorrect, wrong length, expired PIN) fall through
                // with every other code to Login_Exception.
                switch (epkcs.ErrorCode) {
                    case 164: 
                        {
                            return ResultCode.PIN_Locked;
                        }
                    case 160:
                    case 162:
                    case 163:
                    default:
                        {
                            return ResultCode.Login_Exception;
                        }
                }
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Login to smart card.", ex);
                _certPKCS11Storage.Close();
                cryptoProvider.Dispose();
                _certPKCS11Storage.Dispose();

                return ResultCode.Login_Exception;
            }

            // A logged-in token without certificates yields CertificateNotExist after the storage
            // is closed.
            if (_certPKCS11Storage.Count == 0)
            {
                TraceLogger.Log("Error - there are not any certificate on smart card.");
                _certPKCS11Storage.Close();
                 
				return ResultCode.CertificateNotExist;
            }
            else
            {
				return ResultCode.Ok;
            }
        }

        /// <summary>
        /// Translates a PKCS#11 return value into its standard CKR_ constant name for log messages;
        /// codes not listed come back as "#" followed by the decimal value, for example 999 gives
        /// "#999".
        /// </summary>
        private string GetPKCS11ErrorNameByCode(uint Code) {

            switch (Code)
            {
                case 0: return "CKR_OK";
                case 1: return "CKR_CANCEL";
                case 2: return "CKR_HOST_MEMORY";
                case 3: return "CKR_SLOT_ID_INVALID";
                case 5: return "CKR_GENERAL_ERROR";
                case 6: return "CKR_FUNCTION_FAILED";
                case 7: return "CKR_ARGUMENTS_BAD";
                case 8: return "CKR_NO_EVENT";
                case 9: return "CKR_NEED_TO_CREATE_THREADS";
                case 10: return "CKR_CANT_LOCK";
                case 16: return "CKR_ATTRIBUTE_READ_ONLY";
                case 17: return "CKR_ATTRIBUTE_SENSITIVE";
                case 18: return "CKR_ATTRIBUTE_TYPE_INVALID";
                case 19: return "CKR_ATTRIBUTE_VALUE_INVALID";
                case 32: return "CKR_DATA_INVALID";
                case 33: return "CKR_DATA_LEN_RANGE";
                case 48: return "CKR_DEVICE_ERROR";
                case 49: return "CKR_DEVICE_MEMORY";
                case 50: return "CKR_DEVICE_REMOVED";
                case 64: return "CKR_ENCRYPTED_DATA_INVALID";
                case 65: return "CKR_ENCRYPTED_DATA_LEN_RANGE";
                case 80: return "CKR_FUNCTION_CANCELED";
                case 81: return "CKR_FUNCTION_NOT_PARALLEL";
                case 84: return "CKR_FUNCTION_NOT_SUPPORTED";
                case 96: return "CKR_KEY_HANDLE_INVALID";
                case 98: return "CKR_KEY_SIZE_RANGE";
                case 99: return "CKR_KEY_TYPE_INCONSISTENT";
                case 100: return "CKR_KEY_NOT_NEEDED";
                case 101: return "CKR_KEY_CHANGED";
                case 102: return "CKR_KEY_NEEDED";
                case 103: return "CKR_KEY_INDIGESTIBLE";
                case 104: return "CKR_KEY_FUNCTION_NOT_PERMITTED";
                case 105: return "CKR_KEY_NOT_WRAPPABLE";
                case 106: return "CKR_KEY_UNEXTRACTABLE";
                case 112: return "CKR_MECHANISM_INVALID";
                case 113: return "CKR_MECHANISM_PARAM_INVALID";
                case 130: return "CKR_OBJECT_HANDLE_INVALID";
                case 144: return "CKR_OPERATION_ACTIVE";
                case 145: return "CKR_OPERATION_NOT_INITIALIZED";
                case 160: return "CKR_PIN_INCORRECT";
                case 161: return "CKR_PIN_INVALID";
                case 162: return "CKR_PIN_LEN_RANGE";
                case 163: return "CKR_PIN_EXPIRED";
                case 164: return "CKR_PIN_LOCKED";
                case 176: return "CKR_SESSION_CLOSED";
                case 177: return "CKR_SESSION_COUNT";
                case 178: return "CKR_SESSION_HANDLE_INVALID";
                case 179: return "CKR_SESSION_PARALLEL_NOT_SUPPORTED";
                case 180: return "CKR_SESSION_READ_ONLY";
                case 181: return "CKR_SESSION_EXISTS";
                case 182: return "CKR_SESSION_READ_ONLY_EXISTS";
                case 183: return "CKR_SESSION_READ_WRITE_SO_EXISTS";
                case 192: return "CKR_SIGNATURE_INVALID";
                case 193: return "CKR_SIGNATURE_LEN_RANGE";
                case 208: return "CKR_TEMPLATE_INCOMPLETE";
                case 209: return "CKR_TEMPLATE_INCONSISTENT";
                case 224: return "CKR_TOKEN_NOT_PRESENT";
                case 225: return "CKR_TOKEN_NOT_RECOGNIZED";
                case 226: return "CKR_TOKEN_WRITE_PROTECTED";
                case 240: return "CKR_UNWRAPPING_KEY_HANDLE_INVALID";
                case 241: return "CKR_UNWRAPPING_KEY_SIZE_RANGE";
                case 242: return "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT";
                case 256: return "CKR_USER_ALREADY_LOGGED_IN";
                case 257: return "CKR_USER_NOT_LOGGED_IN";
                case 258: return "CKR_USER_PIN_NOT_INITIALIZED";
                case 259: return "CKR_USER_TYPE_INVALID";
                case 260: return "CKR_USER_ANOTHER_ALREADY_LOGGED_IN";
                case 261: return "CKR_USER_TOO_MANY_TYPES";
                case 272: return "CKR_WRAPPED_KEY_INVALID";
                case 274: return "CKR_WRAPPED_KEY_LEN_RANGE";
                case 275: return "CKR_WRAPPING_KEY_HANDLE_INVALID";
                case 276: return "CKR_WRAPPING_KEY_SIZE_RANGE";
                case 277: return "CKR_WRAPPING_KEY_TYPE_INCONSISTENT";
                case 288: return "CKR_RANDOM_SEED_NOT_SUPPORTED";
                case 289: return "CKR_RANDOM_NO_RNG";
                case 336: return "CKR_BUFFER_TOO_SMALL";
                case 352: return "CKR_SAVED_STATE_INVALID";
                case 368: return "CKR_INFORMATION_SENSITIVE";
                case 384: return "CKR_STATE_UNSAVEABLE";
                case 400: return "CKR_CRYPTOKI_NOT_INITIALIZED";
                case 401: return "CKR_CRYPTOKI_ALREADY_INITIALIZED";
                case 416: return "CKR_MUTEX_BAD";
                case 417: return "CKR_MUTEX_NOT_LOCKED";
                case 2147483649: return "CKR_SBPKCS11PROXY_UNHANDLED_EXCEPTION";
                default: return "#" + SBStrUtils.__Global.IntToStr(Code);
            }
        }

        #region Certificate and chain methods

        /// <summary>
        /// Loads a CRL from a file; an empty path or a missing file returns null, while other
        /// errors are not caught here. The whole file length is passed to LoadFromStream.
        /// </summary>
        private TElCertificateRevocationList LoadCRL(string crlPath) {
            if (string.IsNullOrEmpty(crlPath))
            {
                return null;
            }

            FileInfo fi = new FileInfo(crlPath);

            if (!fi.Exists)
            {
                return null;
            }

            TElCertificateRevocationList LCrl = new TElCertificateRevocationList();
            FileStream FS = fi.OpenRead();
            LCrl.LoadFromStream(FS, (int)FS.Length);
            FS.Close();
            return LCrl;
        }


        #endregion


        /// <summary>
        /// Loads signature.xml from the application base directory, reads the background image when
        /// the configuration asks for a visible signature with a custom image, initializes the
        /// library, recreates the shared objects and then looks up the signing certificate. The
        /// order matters: ReadBackgroundImage needs the loaded configuration, and
        /// GetCertificateFromStore uses the freshly created _systemStore.
        /// </summary>
        private void InstanceCommonObjects(string certificatePath)
        {
            //Read config xml file
            try {
                _configPdfSign = SignatureConfig.Load(AppDomain.CurrentDomain.BaseDirectory + PDF_SIGN_CONFIG);
            }
            catch (Exception ex) {
                // Only the message of the original error is kept in the new exception.
                throw new Exception("Error load config file: \n" + ex.Message);
            }

            // An invisible signature or a missing backgroundImage section leaves _backgroundImage
            // unchanged.
            if (!_configPdfSign.invisible &&
                _configPdfSign.backgroundImage != null && 
                _configPdfSign.backgroundImage.customImage)
            {
                _backgroundImage = ReadBackgroundImage(); 
            }

            SBUtils.__Global.SetLicenseKey("YOUR-SECUREBLACKBOX-LICENSE-KEY");
            SBPDF.__Global.Initialize();
            SBPDFSecurity.__Global.Initialize();

            _publicKeyHandler = new TElPDFPublicKeySecurityHandler();
            _certStorage = new TElMemoryCertStorage();
            _certificate = new TElX509Certificate();
            _systemStore = new TElWinCertStorage();
            _httpClient = new TElHTTPSClient();
            _tspClient = new TElHTTPTSPClient();
            
            GetCertificateFromStore(certificatePath);
        }

        /// <summary>
        /// Same pattern as LoadCRL for an X.509 certificate file: null for an empty path or a
        /// missing file, other errors are not caught.
        /// </summary>
        private TElX509Certificate LoadCert(string certPath)
        {

            if (string.IsNullOrEmpty(certPath))
            {
                return null;
            }

            FileInfo fi = new FileInfo(certPath);

            if (!fi.Exists)
            {
                return null;
            }

            TElX509Certificate Cert = new TElX509Certificate();
            FileStream FS = fi.OpenRead();
            Cert.LoadFromStream(FS, (int)FS.Length);
            FS.Close();

            return Cert;
        }

        /// <summary>
        /// Restricts the Windows store to the store named MY, loads the certificate file at
        /// certificatePath and finds the same certificate in the store by its SHA-1 hash; the store
        /// entry, not the file copy, becomes _certificate. Throws when the store does not contain
        /// it.
        /// </summary>
        private void GetCertificateFromStore(string certificatePath)
        {
            // BeginUpdate and EndUpdate bracket the change of the store list; EndUpdate runs even
            // if Clear or Add fails.
            _systemStore.SystemStores.BeginUpdate();
            try
            {
                _systemStore.SystemStores.Clear();
                _systemStore.SystemStores.Add("MY");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _systemStore.SystemStores.EndUpdate();
            }

            bool isCertificatePresent = false; 

            X509Certificate2 crt = new X509Certificate2(certificatePath);

            TElX509Certificate signingCert = new TElX509Certificate();
            signingCert.FromX509Certificate2(crt);

            int keyPosition  = _systemStore.FindByHashSHA1(signingCert.GetHashSHA1());

            // A negative position means no store entry has that hash.
            if (keyPosition < 0)
            {
                isCertificatePresent = false;
            }
            else
            {
                _certificate = _systemStore.get_Certificates(keyPosition);

                isCertificatePresent = true;
            }

            if (!isCertificatePresent)
                throw new Exception("Certificate is not registered in certificate store");
        }
     
        /// <summary>
        /// Prepares each chain validator of the PDF handler: the Windows certificate stores are
        /// loaded, system trust is used and self-signed certificates are not trusted implicitly.
        /// </summary>
        private void Handler_OnCertValidatorPrepared(object Sender, ref TElX509CertificateValidator CertValidator, TElX509Certificate Cert)
        {
        
            CertValidator.InitializeWinStorages();
            CertValidator.IgnoreSystemTrust = false;
            CertValidator.ImplicitlyTrustSelfSignedCertificates = false;
        }

        /// <summary>
        /// Downloads the CRLs listed in the certificate's CRL Distribution Points extension, OID
        /// 2.5.29.31. The extension is rendered to text, the part after "Full Name:" is taken,
        /// "URL=" prefixes are removed and the rest is split at commas; each URL is downloaded and
        /// non-empty results are kept. A failed download is logged and skipped, and only the first
        /// such extension is read.
        /// </summary>
        private List<byte[]> GetCrls(X509Certificate2 cert)
        {
            List<byte[]> crls = new List<byte[]>();
            string distributionPoints = "";
            byte[] crl = null;

            foreach (X509Extension extension in cert.Extensions)
            {

                //find CRL endpoint extension
                if (extension.Oid.Value == "2.5.29.31")
                {
                    AsnEncodedData asndata = new AsnEncodedData(extension.Oid, extension.RawData);
                    distributionPoints = asndata.Format(false);

                    // 10 is the length of "Full Name:", so the substring starts right after that
                    // label.
                    distributionPoints = distributionPoints.Substring(distributionPoints.IndexOf("Full Name:")+10).Replace("URL=","");

                    string[] urls = distributionPoints.Split(',');

                    foreach (string url in urls)
                    {
                        try
                        {
                            WebClient wc = new WebClient();
                            crl = wc.DownloadData(url);
                            if(crl!=null && crl.Length > 0)
                            crls.Add(crl);
                        }
                        catch (Exception e) { TraceLogger.LogException(e); }
                    }

                    break;
                }
            }
            
           
            return crls;
        }

        /// <summary>
        /// Reads the whole file into a buffer sized from FileInfo.Length; errors are logged instead
        /// of thrown and the stream is closed in every case.
        /// </summary>
        private byte[] ReadSource(string inFilePath)
        {
            byte[] inBuf = null;
            FileStream fin = null;

            try
            {
                FileInfo fi = new FileInfo(inFilePath);
                inBuf = new byte[fi.Length];
                fin = new FileStream(inFilePath, FileMode.Open);
                fin.Read(inBuf, 0, inBuf.Length);
            }
            catch (Exception ex)
            {
                TraceLogger.LogException(ex);
            }
            finally
            {
                if (fin != null)
                    fin.Close();
            }

            return inBuf;
        }
        
        /// <summary>
        /// Writes the first size bytes of buf, creating or replacing the file; errors are not
        /// caught here, so callers map them, as SignFile does to WriteSignedFile_Exception.
        /// </summary>
        private void WriteDestination(byte[] buf, int size, string outFilePath)
        {
            FileStream fout = null;

            try
            {
                fout = new FileStream(outFilePath, FileMode.Create);
                fout.Write(buf, 0, size);
            }
            finally
            {
                if (fout != null)
                    fout.Close();
            }
        }
      

        /// <summary>
        /// Lists PC/SC reader names through the Winscard wrapper. With onlyWithCardPresent true
        /// only readers that accept a shared connection are returned; with false every reader is
        /// returned. No readers gives an empty array, and an exception is logged and gives null.
        /// </summary>
        public string[] EnumCardReaders(bool onlyWithCardPresent)
        {
            IntPtr context;
            String retStr;
            UInt32 returnCode;
            UInt32 pcchReaders = 0;
            IntPtr cardHandle;

            ArrayList ls = new ArrayList();

            try {
                returnCode = Winscard.SCardEstablishContext(Winscard.SCARD_SCOPE_SYSTEM, System.IntPtr.Zero, System.IntPtr.Zero, out context);

                IntPtr ptr = IntPtr.Zero;
                // All bits set is the WinSCard auto-allocate length: the library allocates the
                // reader list and returns its address in ptr, which is why SCardFreeMemory is
                // called on ptr later.
                pcchReaders = ~((UInt32)0);
                returnCode = Winscard.SCardListReaders(context, null, ref ptr, ref pcchReaders);

                if (returnCode != Winscard.SCARD_S_SUCCESS) {
                    if (returnCode == Winscard.SCARD_E_NO_READERS_AVAILABLE)
                    {
                        Winscard.SCardReleaseContext(context);
                        return new string[0];
                    }
                }

                // pcchReaders now holds the list length in characters, including the terminating
                // nulls; the list is a multi-string of reader names separated by null characters
                // and ended by an extra null.
                retStr = Marshal.PtrToStringAnsi(ptr, (int)pcchReaders);

                // RemoveEmptyEntries drops the empty pieces produced by the trailing nulls.
                // Example: A, null, B, null, null yields the names A and B.
                string[] readerNames = retStr.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string reader in readerNames) {

                    if (reader == null || reader.Length == 0)
                        continue;

                    uint protocol;

                    // A successful shared connection with protocol T0 or T1 is taken as a card
                    // being present in that reader.
                    returnCode = Winscard.SCardConnect(context, reader, Winscard.SCARD_SHARE_SHARED, Winscard.SCARD_PROTOCOL_T0 | Winscard.SCARD_PROTOCOL_T1, 
                    out cardHandle, out protocol);

                    if (returnCode == Winscard.SCARD_S_SUCCESS) {
                        ls.Add(reader);
                    }
                    else {
                        if(!onlyWithCardPresent)
                            ls.Add(reader);
                    }

                    // Called for every reader whatever SCardConnect returned, leaving the card as
                    // it is.
                    returnCode = Winscard.SCardDisconnect(cardHandle, Winscard.SCARD_LEAVE_CARD);
                }

                // The reader list is freed and the context released only on this success path.
                returnCode = Winscard.SCardFreeMemory(context, ptr);
                returnCode = Winscard.SCardReleaseContext(context);
                return  (string[])ls.ToArray(typeof(string));
            }
            catch (Exception ex) {
                TraceLogger.LogException("EnumCardReaders: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Sets the signing time to the current UTC time and the visibility of the signature; the
        /// widget settings below come from _configPdfSign and the background bytes from
        /// _backgroundImage.
        /// </summary>
        private void SetSignatureElements(TElPDFSignature signature)
        {
            signature.SigningTime = DateTime.UtcNow;

            //only invisible signing is implemented
            signature.Invisible = true;

            if (!signature.Invisible)
            {
                signature.WidgetProps.AutoText = _configPdfSign.textAndTitles.autoText;
                signature.WidgetProps.ShowTimestamp = _configPdfSign.textAndTitles.showTimestamp;
                if (!_configPdfSign.textAndTitles.autoText)
                {
                    signature.WidgetProps.Header = _configPdfSign.textAndTitles.header;
                    signature.WidgetProps.SignerCaption = _configPdfSign.textAndTitles.signerCaption;
                    signature.WidgetProps.SignerInfo = _configPdfSign.textAndTitles.signerInfo;
                    signature.WidgetProps.AlgorithmCaption = _configPdfSign.textAndTitles.algorithmCaption;
                    signature.WidgetProps.AlgorithmInfo = _configPdfSign.textAndTitles.algorithmInfo;
                }

                signature.WidgetProps.ShowOnAllPages = _configPdfSign.appearance.showOnAllPages;
                signature.WidgetProps.Print = _configPdfSign.appearance.printVisible;

                signature.WidgetProps.AutoPos = _configPdfSign.appearance.autoPosition;

                if (!signature.WidgetProps.AutoPos)
                {
                    signature.WidgetProps.OffsetX = _configPdfSign.appearance.offsetX;
                    signature.WidgetProps.OffsetY = _configPdfSign.appearance.offsetY;
                }

                signature.WidgetProps.AutoSize = _configPdfSign.appearance.autoSize;

                if (!signature.WidgetProps.AutoSize)
                {
                    signature.WidgetProps.Width = _configPdfSign.appearance.width;
                    signature.WidgetProps.Height = _configPdfSign.appearance.height;
                }

                // A custom background uses _backgroundImage, which only InstanceCommonObjects
                // fills.
                if (_configPdfSign.backgroundImage.customImage)
                    signature.WidgetProps.BackgroundStyle = TSBPDFWidgetBackgroundStyle.pbsCustom;
                else
                    signature.WidgetProps.BackgroundStyle = TSBPDFWidgetBackgroundStyle.pbsNoBackground;

                if (signature.WidgetProps.BackgroundStyle == TSBPDFWidgetBackgroundStyle.pbsCustom)
                {
                    signature.WidgetProps.Background.Width = _configPdfSign.backgroundImage.width;
                    signature.WidgetProps.Background.Height = _configPdfSign.backgroundImage.height;
                    signature.WidgetProps.Background.Data = _backgroundImage; 
                    signature.WidgetProps.AutoStretchBackground = _configPdfSign.backgroundImage.autoStretchBackground;

                    if (!signature.WidgetProps.AutoStretchBackground)
                    {
                        signature.WidgetProps.StretchX = _configPdfSign.backgroundImage.stretchWidth;
                        signature.WidgetProps.StretchY = _configPdfSign.backgroundImage.stretchHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the configured image file into memory in one Read call; FileMode.Open makes a
        /// missing file throw to the caller.
        /// </summary>
        private byte[] ReadBackgroundImage()
        {
            FileStream backgroundImageFile = new FileStream(_configPdfSign.backgroundImage.filePath, FileMode.Open);
            byte[] backgroundImage = new byte[backgroundImageFile.Length];
            backgroundImageFile.Read(backgroundImage, 0, (int)backgroundImageFile.Length);
            backgroundImageFile.Close();
            return backgroundImage;
        }

        /// <summary>
        /// Returns a readable message for a signing error code, used in the log lines of Sign and
        /// SignFile; codes not listed give an empty string.
        /// </summary>
        private string MapSignError(int errorCode)
        {
            switch (errorCode)
            {
                case 721417:
                    {
                        return "Greška u proveri lanca sertifikata i liste povučenih sertifikata.\r\n                        \\nProverite vašu internet konekciju i pokušajte ponovo na dugme Ponovi.";
                    }
                case 8193:
                    {
                     return "Poruka ne sadrži kriptovane podatke.";
                    }
                case 8194:
                    {
                        return "Verifikacija dekripcije/potpisa: Sertifikat koji je korišćen za kriptovanje/potpisivanje poruke nije pronađen. \r\n                           Kriptovanje/potpisivanje: magacin sertifikata je prazan. \r\n                           Potpisivanje: magacin sertifikata ne sadrži nijedan sertifikat sa odgovarajućim privatnim ključem. \r\n                           Dekripcija: Traženi sertifikat je pronađen ali ne sadrži odgvarajući privatni ključ";
                    }
                case 8195:
                    {
                        return "ElMessageDecryptor was unable to decrypt the content encryption key. The high possibility that message is corrupted.";
                    }
                case 8196:
                    {
                        return "The buffer for output data is too small. Check the OutSize property to obtain the required buffer size.";
                    }
                case 8197:
                    {
                        return "ElMessageDecryptor was unable to decrypt the content. The high possibility that message is corrupted.";
                    }
                case 8198:
                    {
                        return "The message passed to Decrypt/Verify routine is not valid PKCS7 message.";
                    }
                case 8199:
                    {
                        return "CertStorage is empty or contains invalid certificates.";
                    }
                case 8200:
                    {
                        return "ElMessageDecryptor/ElMessageVerifier: The incoming message contains data encrypted using unsupported algorithm \r\n                            ElMessageEncryptor/ElMessageSigner: Algorithm or DigestAlgorithm property is set to invalid value ";
                    }
                case 8201:
                    {
                        return "ElMessageEncryptor was unable to encrypt message due to internal error";
                    }
                case 8202:
                    {
                        return "Property BitsInKey is set to invalid value.";
                    }
                case 8203:
                    {
                        return "No signed data was found.";
                    }
                case 8204:
                    {
                        return "Signed message contains invalid digital signature. The high possibility that signature was corrupted.";
                    }
                case 8205:
                    {
                        return "Signed message contains invalid message digest. The high possibility that original message was tampered.";
                    }
                case 8206:
                    {
                        return "ElMessageSigner was unable to sign message due to internal error";
                    }
                case 8207:
                    {
                        return "Internal error occured. Please contact EldoS support.";
                    }
                case 8208:
                    {
                        return "Signed message contains invalid MAC signature. The high possibility that signature was tampered.";
                    }
                case 8209:
                    {
                        return "Message signature is of an unsupported type.";
                    }
                case 8210:
                    {
                        return "The countersignature is not valid.";
                    }
                case 8211:
                    {
                        return "Cannot obtain message digest.";
                    }
                case 8212:
                    {
                        return "Digest value is computed via an unsupported digest algorithm";
                    }
                case 8213:
                    {
                        return "The action is cancelled by user.";
                    }
                case 8214:
                    {
                        return "This error is reported if any exception is rised during message verification.";
                    }
                case 8215:
                    {
                        return "This error is reported if any exception is rised during digest calculation.";
                    }
                case 8216:
                    {
                        return "This error is reported, when MAC calculation is failed.";
                    }
                case 8217:
                    {
                        return "This error is reported, when there is no object associated with TSP client";
                    }
                case 8218:
                    {
                        return "This error is reported, if message time stamp does not succeed verification";
                    }
                case 8219:
                    {
                        return "This error is reported, when operation with RSA key has failed";
                    }
                case 8220:
                    {
                        return "This error is reported, when operation with DSA key has failed";
                    }
                case 8221:
                    {
                        return "This error is reported, when operation with RSA PSS key has failed";
                    }
            }


            return "";
        }

        /// <summary>
        /// Signs a whole file through TElMessageSigner with the certificate storage of the PKCS#11
        /// token and writes the produced message to outFilePath. Once login succeeded, the storage
        /// is closed in the finally block on every path.
        /// </summary>
        private ResultCode SignFile(string pin, string library, string inFilePath, string outFilePath)
        {
            TElMessageSigner signer = new TElMessageSigner(null);

            ResultCode certResult = SetCertificatePKCS11Storage(pin, library);
            if (certResult != ResultCode.Ok)
            {
                return certResult;
            }

            // The signer is given the whole token storage rather than only the selected
            // _certificate.
            signer.CertStorage = _certPKCS11Storage;
            signer.UsePSS = false;
            signer.UseUndefSize = false;
            signer.SignatureType = SBMessages.TSBMessageSignatureType.mstPublicKey;
            signer.HashAlgorithm = 28929;

            
            byte[] inBuf = null;

            try
            {
                inBuf = ReadSource(inFilePath);
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Read file document.", ex);
                return ResultCode.ReadFile_Exception;
            }

            // A null buffer from ReadSource is treated like a read error.
            if (inBuf == null)
                return ResultCode.ReadFile_Exception;

            try
            {
                int datalen = 0;

                byte[] outBuf = new byte[0];

                // The first Sign call, with an empty buffer, only reports the needed size in
                // datalen; the buffer is then allocated to that size and the second call fills it.
                // A zero return means success, other values are logged with MapSignError.
                signer.Sign(inBuf, ref outBuf, ref datalen, true);
                outBuf = new byte[datalen];

                int result = signer.Sign(inBuf, ref outBuf, ref datalen, true);
                if (result == 0)
                {

                    try
                    {
                        WriteDestination(outBuf, datalen, outFilePath);
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogException("Write signed document.", ex);
                        return ResultCode.WriteSignedFile_Exception;
                    }
                    return ResultCode.Ok;
                }
                else
                {
                    TraceLogger.Log("Error #" + result + " occured while signing: " + MapSignError(result));
                    return ResultCode.Signing_Failed;
                }
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Sign binary file.", ex);
                return ResultCode.Signing_Failed;
            }
            finally
            {
                if (_certPKCS11Storage != null)
                    _certPKCS11Storage.Close();
            }
        }


        #region MultiFormatsSigning support
        /// <summary>
        /// This is the function to sign binary files, not only PDF format
        /// </summary>
        private ResultCode SignBinaryFile(string pin, string library, string inFilePath, string outFilePath)
        {
            // Opens the token, then selects the certificate inline with the same rules as
            // SetSigningCertificateFromPKCS11Storage: a match on issuer and serial number wins,
            // otherwise the first certificate allowing digital signature and non-repudiation.
            ResultCode certResult = SetCertificatePKCS11Storage(pin, library);
            if (certResult != ResultCode.Ok)
            {
                return certResult;
            }

            int i = 0;
            bool isCertificatePresent = false;
            

            if (_selectedCertificate != null)
            {
                for (i = 0; i < _certPKCS11Storage.Count; i++)
                {
                    X509Certificate2 crt_ = _certPKCS11Storage.get_Certificates(i).ToX509Certificate2(false);

                    if ((crt_.Issuer == _selectedCertificate.Issuer) && (crt_.SerialNumber == _selectedCertificate.SerialNumber))
                    {
                        isCertificatePresent = true;
                        _certificate = _certPKCS11Storage.get_Certificates(i);

                    }
                }
            }

            if (!isCertificatePresent)
            {
                for (i = 0; i < _certPKCS11Storage.Count; i++)
                {
                    TElX509Certificate cert = _certPKCS11Storage.get_Certificates(i);

                    if ((cert.Extensions.Included & 4) == 4)
                    {

                        SBX509Ext.TElKeyUsageExtension ext = cert.Extensions.KeyUsage;
                        if (ext.DigitalSignature && ext.NonRepudiation)
                        {
                            _certificate = cert;
                            break;
                        }

                    }
                }
            }


            // The RSA signer uses the key material of the selected certificate, which stays on the
            // token, with binary input and output encodings.
            TElRSAPublicKeyCrypto pkc = new TElRSAPublicKeyCrypto();

            TElRSAKeyMaterial m_KeyMaterial = new TElRSAKeyMaterial();

            pkc.KeyMaterial = _certificate.KeyMaterial;
            pkc.InputEncoding = TSBPublicKeyCryptoEncoding.pkeBinary;
            pkc.OutputEncoding = TSBPublicKeyCryptoEncoding.pkeBinary;
            pkc.HashAlgorithm = 28929;

            FileStream sourceFs = null;
            FileStream destFs = null;

            try
            {
                sourceFs = new FileStream(inFilePath, FileMode.Open);
                destFs = new FileStream(outFilePath, FileMode.Create);

                // SignDetached reads the input stream and writes only the signature, not the data,
                // to outFilePath; the crypto object, the token storage and both streams are closed
                // in the finally block.
                pkc.SignDetached(sourceFs, destFs, 0);
                return ResultCode.Ok;
            }
            catch (Exception ex)
            {
                TraceLogger.LogException("Error in binary signing", ex);
                return ResultCode.Signing_Failed;
            }
            finally
            {
                pkc.Dispose();
                _certPKCS11Storage.Close();

                if (sourceFs != null)
                {
                    sourceFs.Close();
                }
                if (destFs != null)
                {
                    destFs.Close();
                }
            }
        }
        #endregion
    }
}
