using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
    public class XMLDSig
    {
        #region Variable Declaration

        private XmlDocument _doc = null;
        private X509Certificate2 _certificate = null;

        #endregion

        #region Constructor Declaration

        public XMLDSig(XmlDocument doc, X509Certificate2 certificate)
        {
            _doc = doc;
            _certificate = certificate;
        }

        #endregion

        #region Member Functions

        public XmlDocument Sign()
        {
            XmlDocument doc = _doc;

            doc.PreserveWhitespace = true;

            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = _certificate.PrivateKey;

            // Create a reference to be signed
            Reference reference = new Reference();
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env =
               new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Include the public key of the certificate in the signature.
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(_certificate,
                                        X509IncludeOption.EndCertOnly);

            signedXml.KeyInfo.AddClause(keyInfoData);

            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            return doc;
        }

        public bool Verify()
        {
            bool isSigned = false;

            SignedXml signedXml = new SignedXml(_doc);

            XmlNodeList nodeList = _doc.GetElementsByTagName("Signature");

            if (nodeList.Count < 1)
            {
                throw new CryptographicException(Document.Signer.API.Properties.Strings.XMLDSig_NoSignature);
            }
            else if (nodeList.Count > 1)
            {
                throw new CryptographicException(string.Format(Document.Signer.API.Properties.Strings.XMLDSig_MultipleSignatures, nodeList.Count));
            }

            signedXml.LoadXml((XmlElement)nodeList[0]);

            // The certificate given to the constructor is the expected signer; without one, the
            // certificate embedded in the signature is used.
            X509Certificate2 certificate = _certificate ?? Util.GetCertificate(signedXml.KeyInfo);

            isSigned = signedXml.CheckSignature(certificate, false);

            return isSigned;
        }

        #endregion
    }
}
