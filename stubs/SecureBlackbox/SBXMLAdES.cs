// Stand-in for SecureBlackbox, namespace SBXMLAdES: written from Document.Signer.API's calls.
// Makes the XAdES qualifying properties the XML signer puts into its ds:Object: signing time, signing
// certificate(s) (checked with a certificate validator first), the signature policy of the EPES form and,
// with a TSP client, the signature timestamp.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Xml;
using SBCertValidator;
using SBCRL;
using SBCustomCertStorage;
using SBHTTPTSPClient;
using SBOCSPClient;
using SBX509;
using SBXMLDefs;

namespace SBXMLAdES
{
	public delegate void TSBXAdESBeforeCertificateValidateEvent(object Sender, TElX509Certificate Cert, TElX509CertificateValidator CertValidator);
	public delegate void TSBXAdESStoreCertificateEvent(object Sender, TElX509Certificate Cert, ref string URI);
	public delegate void TSBXAdESStoreCRLEvent(object Sender, TElCertificateRevocationList CRL, ref string URI);
	public delegate void TSBXAdESStoreOCSPResponseEvent(object Sender, TElOCSPResponse OCSPResponse, ref string URI);

	public class TElSigPolicyId
	{
		// 1 OIDAsURI, 2 OIDAsURN (for an explicit policy; none is given by the callers).
		public int IdentifierQualifier { get; set; }
	}

	public class TElPolicyId
	{
		public TElSigPolicyId SigPolicyId { get; } = new TElSigPolicyId();
	}

	public class TElXAdESQualifyingProperties
	{
		public string XAdESPrefix { get; set; } = "xades";
	}

	// A certificate reference (digest and issuer/serial) as in xades:Cert.
	public class TElXMLCertID
	{
		internal int DigestMethod;
		internal byte[] Digest;

		public bool IsMatch(TElX509Certificate cert)
		{
			byte[] der;
			cert.SaveToBuffer(out der);
			return SBUtils.Unit.CompareContent(Digest, SBXMLSec.__Global.Digest(DigestMethod, der));
		}
	}

	public class TElXAdESSigner
	{
		public event TSBXAdESBeforeCertificateValidateEvent OnBeforeCertificateValidate;
		public event TSBXAdESStoreCertificateEvent OnStoreCertificate;
		public event TSBXAdESStoreCRLEvent OnStoreCRL;
		public event TSBXAdESStoreOCSPResponseEvent OnStoreOCSPResponse;

		// 1 XAdES 1.1.1, 2 1.2.2, 3 1.3.2, 4 1.4.1 (which keeps the 1.3.2 namespace).
		public int XAdESVersion { get; set; } = 4;
		public TElPolicyId PolicyId { get; } = new TElPolicyId();
		public TElHTTPTSPClient TSPClient { get; set; }
		public bool IgnoreTimestampFailure { get; set; }
		public TElMemoryCertStorage SigningCertificates { get; set; }
		public DateTime SigningTime { get; set; }
		public TElXAdESQualifyingProperties QualifyingProperties { get; private set; }

		int form;
		readonly List<TElX509Certificate> certificates = new List<TElX509Certificate>();
		TElX509CertificateValidator validator;
		string P { get { return QualifyingProperties.XAdESPrefix; } }
		string NS { get { return XAdESVersion == 1 ? "http://uri.etsi.org/01903/v1.1.1#" : XAdESVersion == 2 ? "http://uri.etsi.org/01903/v1.2.2#" : "http://uri.etsi.org/01903/v1.3.2#"; } }

		// form: 1 XAdES, 2 BES, 3 EPES (BES with a signature policy identifier). Validates the signing
		// certificate (the first of SigningCertificates); the certificates of its chain join the signing
		// certificate references.
		public void Generate(int form)
		{
			if (SigningCertificates == null || SigningCertificates.Count == 0)
				throw new EElXMLSecurityError("No signing certificate");
			this.form = form;
			QualifyingProperties = new TElXAdESQualifyingProperties();
			certificates.Clear();
			var signer = SigningCertificates.get_Certificates(0);
			var known = new List<TElX509Certificate>();
			for (int i = 0; i < SigningCertificates.Count; i++) known.Add(SigningCertificates.get_Certificates(i));
			validator = new TElX509CertificateValidator();
			OnBeforeCertificateValidate?.Invoke(this, signer, validator);
			int reason;
			validator.Validate(signer, known, SigningTime, out reason);
			certificates.AddRange(validator.Chain);
		}

		// Writes xades:QualifyingProperties into the ds:Object; returns its xades:SignedProperties.
		internal XmlElement Write(XmlElement dsObject, string signatureId, string ds, int digestMethod)
		{
			string dsNs = System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl;
			var qp = Add(dsObject, "QualifyingProperties");
			qp.SetAttribute("xmlns:" + P, NS);
			qp.SetAttribute("Target", "#" + signatureId);
			var sp = Add(qp, "SignedProperties");
			sp.SetAttribute("Id", "SignedProperties-" + signatureId);
			var ssp = Add(sp, "SignedSignatureProperties");
			Add(ssp, "SigningTime").InnerText = SigningTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
			var sc = Add(ssp, "SigningCertificate");
			foreach (var c in certificates)
			{
				byte[] der;
				c.SaveToBuffer(out der);
				var cert = Add(sc, "Cert");
				string uri = "";
				OnStoreCertificate?.Invoke(this, c, ref uri);
				if (!string.IsNullOrEmpty(uri)) cert.SetAttribute("URI", uri);
				var cd = Add(cert, "CertDigest");
				SBXMLSec.__Global.Add(cd, ds, "DigestMethod", dsNs).SetAttribute("Algorithm", SBXMLSec.__Global.DigestUri(digestMethod));
				SBXMLSec.__Global.Add(cd, ds, "DigestValue", dsNs, Convert.ToBase64String(SBXMLSec.__Global.Digest(digestMethod, der)));
				var x = c.ToX509Certificate2(false);
				var serial = Add(cert, "IssuerSerial");
				SBXMLSec.__Global.Add(serial, ds, "X509IssuerName", dsNs, x.Issuer);
				SBXMLSec.__Global.Add(serial, ds, "X509SerialNumber", dsNs, new BigInteger(c.SerialNumber.Reverse()).ToString());
			}
			if (form >= 3)
				Add(Add(ssp, "SignaturePolicyIdentifier"), "SignaturePolicyImplied");
			return sp;
		}

		// xades:UnsignedProperties: the signature timestamp over the canonical ds:SignatureValue (with a TSP
		// client) and references to the CRLs and OCSP responses the validator used, each handed to the store
		// events; null when there is nothing to add. A failed timestamp throws unless IgnoreTimestampFailure.
		internal XmlElement WriteUnsigned(XmlDocument doc, byte[] canonicalSignatureValue, string c14nUri, string ds, int digestMethod)
		{
			string dsNs = System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl;
			var up = doc.CreateElement(P, "UnsignedProperties", NS);
			var usp = Add(up, "UnsignedSignatureProperties");
			// The signature timestamp is added whenever a TSP client is set, whatever form
			// Generate was given; in SecureBlackbox the timestamp comes with the XAdES-T form and
			// above.
			if (TSPClient != null)
			{
				string oid = TElHTTPTSPClient.HashOid(TSPClient.HashAlgorithm);
				try
				{
					byte[] token = TSPClient.GetTimestampToken(oid, TElHTTPTSPClient.Hash(oid, canonicalSignatureValue));
					var ts = Add(usp, "SignatureTimeStamp");
					ts.SetAttribute("Id", "SignatureTimeStamp-" + SBRandom.__Global.SBRndGenerate(2147483647u));
					SBXMLSec.__Global.Add(ts, ds, "CanonicalizationMethod", dsNs).SetAttribute("Algorithm", c14nUri);
					Add(ts, "EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(token);
				}
				catch (Exception e)
				{
					if (!IgnoreTimestampFailure) throw new EElXMLSecurityError("Timestamp failed: " + e.Message);
				}
			}
			// Revocation references are written for any form as soon as the validator collected a
			// CRL or OCSP response; in SecureBlackbox these references belong to the XAdES-C form
			// and are not part of BES or EPES.
			if (validator.CRLs.Count + validator.OCSPResponses.Count > 0)
			{
				var refs = Add(usp, "CompleteRevocationRefs");
				foreach (var crl in validator.CRLs)
				{
					string uri = "";
					OnStoreCRL?.Invoke(this, crl, ref uri);
					byte[] der;
					crl.SaveToBuffer(out der);
					var r = Add(Add(refs, "CRLRefs"), "CRLRef");
					DigestAlgAndValue(r, ds, digestMethod, der);
					var id = Add(r, "CRLIdentifier");
					if (!string.IsNullOrEmpty(uri)) id.SetAttribute("URI", uri);
					Add(id, "Issuer").InnerText = crl.Bc.IssuerDN.ToString();
					Add(id, "IssueTime").InnerText = crl.ThisUpdate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
				}
				foreach (var ocsp in validator.OCSPResponses)
				{
					string uri = "";
					OnStoreOCSPResponse?.Invoke(this, ocsp, ref uri);
					var r = Add(Add(refs, "OCSPRefs"), "OCSPRef");
					var id = Add(r, "OCSPIdentifier");
					if (!string.IsNullOrEmpty(uri)) id.SetAttribute("URI", uri);
					Add(Add(id, "ResponderID"), "ByName").InnerText = SBXMLSec.__Global.FormatRDN(ocsp.ResponderID.Name);
					Add(id, "ProducedAt").InnerText = ocsp.ProducedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
					DigestAlgAndValue(r, ds, digestMethod, ocsp.Der);
				}
			}
			return usp.HasChildNodes ? up : null;
		}

		void DigestAlgAndValue(XmlElement parent, string ds, int digestMethod, byte[] data)
		{
			string dsNs = System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl;
			var d = Add(parent, "DigestAlgAndValue");
			SBXMLSec.__Global.Add(d, ds, "DigestMethod", dsNs).SetAttribute("Algorithm", SBXMLSec.__Global.DigestUri(digestMethod));
			SBXMLSec.__Global.Add(d, ds, "DigestValue", dsNs, Convert.ToBase64String(SBXMLSec.__Global.Digest(digestMethod, data)));
		}

		XmlElement Add(XmlElement parent, string name) { return SBXMLSec.__Global.Add(parent, P, name, NS); }

		public void Dispose() { }
	}

	static class Bytes
	{
		// Big-endian two's complement to the little-endian order BigInteger reads.
		internal static byte[] Reverse(this byte[] b) { var r = (byte[])b.Clone(); Array.Reverse(r); return r; }
	}
}
