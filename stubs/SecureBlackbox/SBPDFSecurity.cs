// Stand-in for SecureBlackbox, namespace SBPDFSecurity: written from Document.Signer.API's calls.
// The public key handler signs with the key of the certificate in CertStorage and writes a CMS SignedData
// (BouncyCastle ASN.1): adbe.pkcs7.detached, or ETSI.CAdES.detached for enhanced PAdES. The certificate
// validator (SBCertValidator) gives the chain and the revocation data that goes into the signature.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using SBCertValidator;
using SBCRL;
using SBOCSPClient;
using SBCustomCertStorage;
using SBHTTPTSPClient;
using SBPAdES;
using SBPDF;
using SBX509;
using BcCert = Org.BouncyCastle.X509.X509Certificate;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace SBPDFSecurity
{
	public delegate void TSBCertValidatorPreparedEvent(object Sender, ref TElX509CertificateValidator CertValidator, TElX509Certificate Cert);

	public static class __Global
	{
		/// <summary>
		/// This stub's Initialize does nothing, unlike the library's, which registers the PDF
		/// security handler classes.
		/// </summary>
		public static void Initialize() { }
	}

	public class EElPDFPublicKeySecurityHandlerError : Exception
	{
		public EElPDFPublicKeySecurityHandlerError(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
		public int ErrorCode { get; private set; }
	}

	/// <summary>
	/// This stub cannot sign with this class itself, because Prepare, SubFilter and Sign keep the
	/// base handler's throwing versions. The library's public key handler signs on its own, not
	/// only through the advanced subclass.
	/// </summary>
	public class TElPDFPublicKeySecurityHandler : TElPDFSecurityHandler
	{
		public TElCustomCertStorage CertStorage { get; set; }
	}

	public class TElPDFAdvancedPublicKeySecurityHandler : TElPDFPublicKeySecurityHandler
	{
		// Error codes as the callers read them: the certificate chain (or its revocation check) failed;
		// no certificate with a private key to sign with.
		internal const int ChainValidationFailed = 721417, NoSigningCertificate = 8194;
		const string Sha256 = "2.16.840.1.101.3.4.2.1";

		public event TSBCertValidatorPreparedEvent OnCertValidatorPrepared;
		public TSBPAdESSignatureType PAdESSignatureType { get; set; }
		public bool AutoCollectRevocationInfo { get; set; }
		public bool ForceCompleteChainValidation { get; set; }
		public bool IncludeRevocationInfoToAdbeAttribute { get; set; }
		public bool IgnoreChainValidationErrors { get; set; }
		public TElHTTPTSPClient TSPClient { get; set; }

		TElX509Certificate signer;
		List<BcCert> chain;
		List<byte[]> crls, ocsps;

		internal override string SubFilter
		{
			get { return PAdESSignatureType == TSBPAdESSignatureType.pastEnhanced ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached"; }
		}

		internal override int Prepare()
		{
			signer = null;
			for (int i = 0; CertStorage != null && i < CertStorage.Count; i++)
				if (CertStorage.get_Certificates(i).KeyMaterial.SignDigest != null) { signer = CertStorage.get_Certificates(i); break; }
			if (signer == null)
				throw new EElPDFPublicKeySecurityHandlerError("No certificate with a private key to sign with", NoSigningCertificate);

			var validator = new TElX509CertificateValidator();
			OnCertValidatorPrepared?.Invoke(this, ref validator, signer);
			var known = new List<TElX509Certificate>();
			for (int i = 0; i < CertStorage.Count; i++) known.Add(CertStorage.get_Certificates(i));
			int reason;
			TSBCertificateValidity validity = validator.Validate(signer, known, DateTime.UtcNow, out reason);
			// Revocation data that could not be had (reason 128, 256) fails only a forced complete validation.
			bool valid = validity == TSBCertificateValidity.cvOk && (!ForceCompleteChainValidation || (reason & (128 | 256)) == 0);
			if (!valid && !IgnoreChainValidationErrors)
				throw new EElPDFPublicKeySecurityHandlerError("Certificate chain validation failed", ChainValidationFailed);

			chain = validator.Chain.Select(c => c.Bc).ToList();
			crls = new List<byte[]>();
			ocsps = new List<byte[]>();
			if (AutoCollectRevocationInfo)
			{
				foreach (TElCertificateRevocationList crl in validator.CRLs)
				{
					byte[] der;
					crl.SaveToBuffer(out der);
					crls.Add(der);
				}
				foreach (TElOCSPResponse response in validator.OCSPResponses)
				{
					byte[] der = null;
					int size = 0;
					response.Save(ref der, 0, ref size);
					der = new byte[size];
					response.Save(ref der, 0, ref size);
					ocsps.Add(der);
				}
			}
			return chain.Sum(c => c.GetEncoded().Length) + (crls.Sum(c => c.Length) + ocsps.Sum(c => c.Length)) * 2
				+ 4096 + (TSPClient != null ? 8192 : 0);
		}

		internal override byte[] Sign(byte[] data, DateTime signingTime)
		{
			var sha256 = new AlgorithmIdentifier(new DerObjectIdentifier(Sha256), DerNull.Instance);
			var attrs = new Asn1EncodableVector(
				new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
				new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(DigestUtilities.CalculateDigest("SHA-256", data)))));
			if (PAdESSignatureType == TSBPAdESSignatureType.pastEnhanced)
				attrs.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(
					new SigningCertificateV2(new[] { new EssCertIDv2(DigestUtilities.CalculateDigest("SHA-256", signer.Bc.GetEncoded())) }))));
			else
				attrs.Add(new Attribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(signingTime.ToUniversalTime()))));
			if (IncludeRevocationInfoToAdbeAttribute && crls.Count + ocsps.Count > 0)
			{
				// adbe-revocationInfoArchival: SEQUENCE { crl [0] SEQUENCE OF CRL, ocsp [1] SEQUENCE OF OCSPResponse }
				var info = new Asn1EncodableVector();
				if (crls.Count > 0) info.Add(new DerTaggedObject(true, 0, new DerSequence(crls.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c)).ToArray())));
				if (ocsps.Count > 0) info.Add(new DerTaggedObject(true, 1, new DerSequence(ocsps.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c)).ToArray())));
				attrs.Add(new Attribute(new DerObjectIdentifier("1.2.840.113583.1.1.8"), new DerSet(new DerSequence(info))));
			}
			var signedAttrs = new DerSet(attrs);
			byte[] signature = signer.KeyMaterial.SignDigest(Sha256, DigestUtilities.CalculateDigest("SHA-256", signedAttrs.GetEncoded(Asn1Encodable.Der)));

			Asn1Set unsignedAttrs = null;
			if (TSPClient != null)
			{
				byte[] token = TSPClient.GetTimestampToken(Sha256, DigestUtilities.CalculateDigest("SHA-256", signature));
				unsignedAttrs = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
			}

			// The digest is always SHA-256 and the signature algorithm is always rsaEncryption in
			// this stub. The library's handler instead follows its hash algorithm setting and the
			// type of the signing key.
			var signerInfo = new SignerInfo(
				new SignerIdentifier(new IssuerAndSerialNumber(signer.Bc.IssuerDN, signer.Bc.SerialNumber)),
				sha256, signedAttrs, new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
				new DerOctetString(signature), unsignedAttrs);
			var signedData = new SignedData(new DerSet(sha256), new ContentInfo(CmsObjectIdentifiers.Data, null),
				new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()),
				crls.Count > 0 ? new DerSet(crls.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c)).ToArray()) : null,
				new DerSet(signerInfo));
			return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
		}
	}
}
