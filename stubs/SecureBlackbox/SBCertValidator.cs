// Stand-in for SecureBlackbox, namespace SBCertValidator: written from Document.Signer.API's calls.
// Validates a certificate up its chain (issuer found among the given certificates, Mono's Root and CA
// stores, or fetched by HTTP), checks signatures, validity time, CRLs and OCSP, and raises the events
// around each step.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using SBCRL;
using SBCRLStorage;
using SBOCSPClient;
using SBX509;
using SBX509Ext;

namespace SBCertValidator
{
	public delegate void TSBCertificateValidatedEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, ref TSBCertificateValidity Validity, ref int Reason, ref bool DoContinue);
	public delegate void TSBBeforeCertificateValidationEvent(object Sender, TElX509Certificate CACertificate, TElX509Certificate Certificate);
	public delegate void TSBAfterCRLUseEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TElCertificateRevocationList CRL);
	public delegate void TSBBeforeCRLRetrieverUseEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TSBGeneralName NameType, string Location, ref TElCustomCRLRetriever Retriever);
	public delegate void TSBCRLErrorEvent(object Sender, TElX509Certificate Certificate, string Location, TElCustomCRLRetriever Retriever, int ErrorCode);
	public delegate void TSBCRLRetrievedEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TSBGeneralName NameType, string Location, TElCertificateRevocationList CRL);
	public delegate void TSBAfterOCSPResponseUseEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TElOCSPResponse Response);
	public delegate void TSBBeforeOCSPClientUseEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, string OCSPLocation, ref TElOCSPClient OCSPClient);
	public delegate void TSBOCSPErrorEvent(object Sender, TElX509Certificate Certificate, string Location, TElOCSPClient Client, int ErrorCode);
	public delegate void TSBOCSPResponseSignerValidEvent(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TElOCSPResponse Response, TElX509Certificate SignerCertificate, ref bool SignerValid);

	public class TElX509CertificateValidator
	{
		public event TSBCertificateValidatedEvent OnAfterCertificateValidation;
		public event TSBBeforeCertificateValidationEvent OnBeforeCertificateValidation;
		public event TSBAfterCRLUseEvent OnAfterCRLUse;
		public event TSBBeforeCRLRetrieverUseEvent OnBeforeCRLRetrieverUse;
		public event TSBCRLErrorEvent OnCRLError;
		public event TSBCRLRetrievedEvent OnCRLRetrieved;
		public event TSBAfterOCSPResponseUseEvent OnAfterOCSPResponseUse;
		public event TSBBeforeOCSPClientUseEvent OnBeforeOCSPClientUse;
		public event TSBOCSPErrorEvent OnOCSPError;
		public event TSBOCSPResponseSignerValidEvent OnOCSPResponseSignerValid;

		// When false, Mono's Root store is trusted and its CA store searched for issuers.
		public bool IgnoreSystemTrust { get; set; }
		public bool ImplicitlyTrustSelfSignedCertificates { get; set; }

		List<TElX509Certificate> roots, intermediates;

		// The certificate and the issuers found for it, the CRLs and OCSP responses used.
		internal readonly List<TElX509Certificate> Chain = new List<TElX509Certificate>();
		internal readonly List<TElCertificateRevocationList> CRLs = new List<TElCertificateRevocationList>();
		internal readonly List<TElOCSPResponse> OCSPResponses = new List<TElOCSPResponse>();

		public void InitializeWinStorages()
		{
			roots = Load(StoreName.Root);
			intermediates = Load(StoreName.CertificateAuthority);
		}

		static List<TElX509Certificate> Load(StoreName name)
		{
			var list = new List<TElX509Certificate>();
			foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
			{
				var store = new X509Store(name, location);
				try
				{
					store.Open(OpenFlags.ReadOnly);
					foreach (var c in store.Certificates) { var e = new TElX509Certificate(); e.FromX509Certificate2(c); list.Add(e); }
				}
				catch (Exception) { }
				finally { store.Close(); }
			}
			return list;
		}

		// Validates cert at time; known: certificates that may be its issuers. Reason bits as
		// SignerUtils.X509ReasonToString reads them.
		internal TSBCertificateValidity Validate(TElX509Certificate cert, IList<TElX509Certificate> known, DateTime time, out int reason)
		{
			Chain.Clear(); CRLs.Clear(); OCSPResponses.Clear();
			if (!IgnoreSystemTrust && roots == null) InitializeWinStorages();
			return Check(cert, known, time, out reason);
		}

		TSBCertificateValidity Check(TElX509Certificate cert, IList<TElX509Certificate> known, DateTime time, out int reason)
		{
			Chain.Add(cert);
			bool selfSigned = cert.Bc.SubjectDN.Equivalent(cert.Bc.IssuerDN) && Verifies(cert, cert);
			TElX509Certificate ca = selfSigned ? null : FindIssuer(cert, known);
			OnBeforeCertificateValidation?.Invoke(this, ca, cert);
			var validity = TSBCertificateValidity.cvOk;
			reason = 0;
			if (time < cert.Bc.NotBefore) reason |= 4;
			if (time > cert.Bc.NotAfter) reason |= 8;
			if (selfSigned)
			{
				if (!ImplicitlyTrustSelfSignedCertificates && !Contains(IgnoreSystemTrust ? null : roots, cert))
					validity = TSBCertificateValidity.cvSelfSigned;
			}
			else if (ca == null)
			{
				validity = TSBCertificateValidity.cvChainUnvalidated;
				reason |= 32;
			}
			else if (!Verifies(cert, ca))
				reason |= 16;
			else
			{
				CheckRevocation(cert, ca, ref reason);
				if (!Chain.Contains(ca))
				{
					int caReason;
					var caValidity = Check(ca, known, time, out caReason);
					if (caValidity == TSBCertificateValidity.cvSelfSigned) { validity = TSBCertificateValidity.cvChainUnvalidated; reason |= 32; }
					else if (caValidity != TSBCertificateValidity.cvOk) { validity = caValidity; reason |= caReason; }
				}
			}
			if ((reason & (2 | 4 | 8 | 16)) != 0) validity = TSBCertificateValidity.cvInvalid;
			bool doContinue = true;
			// A handler setting doContinue to false is ignored here; in SecureBlackbox it stops
			// the validation.
			OnAfterCertificateValidation?.Invoke(this, cert, ca, ref validity, ref reason, ref doContinue);
			return validity;
		}

		static bool Contains(List<TElX509Certificate> list, TElX509Certificate cert)
		{
			return list != null && list.Exists(c => c.Bc.Equals(cert.Bc));
		}

		static bool Verifies(TElX509Certificate cert, TElX509Certificate issuer)
		{
			try { cert.Bc.Verify(issuer.Bc.GetPublicKey()); return true; }
			catch (Exception) { return false; }
		}

		TElX509Certificate FindIssuer(TElX509Certificate cert, IList<TElX509Certificate> known)
		{
			var candidates = new List<TElX509Certificate>(known);
			if (!IgnoreSystemTrust) { candidates.AddRange(roots); candidates.AddRange(intermediates); }
			foreach (var c in candidates)
				if (c.Bc.SubjectDN.Equivalent(cert.Bc.IssuerDN) && Verifies(cert, c)) return c;
			if (SBHTTPCertRetriever.__Global.Registered)
				foreach (var url in Locations(cert, X509ObjectIdentifiers.IdADCAIssuers))
					try
					{
						var c = new TElX509Certificate();
						byte[] data = Download(url);
						c.LoadFromBufferAuto(data, 0, data.Length, "");
						if (Verifies(cert, c)) return c;
					}
					catch (Exception) { }
			return null;
		}

		static byte[] Download(string url)
		{
			var body = new System.IO.MemoryStream();
			if (new SBHTTPSClient.TElHTTPSClient { OutputStream = body }.Get(url) != 200) throw new InvalidOperationException(url);
			return body.ToArray();
		}

		// http(s) addresses of the authority information access extension for the access method.
		static List<string> Locations(TElX509Certificate cert, DerObjectIdentifier method)
		{
			var list = new List<string>();
			var aia = AuthorityInformationAccess.FromExtensions(cert.Bc.CertificateStructure.TbsCertificate.Extensions);
			if (aia != null)
				foreach (var d in aia.GetAccessDescriptions())
					if (d.AccessMethod.Equals(method) && d.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
						list.Add(d.AccessLocation.Name.ToString());
			return list;
		}

		// Asks the OCSP responders, else the CRL distribution points; sets reason bit 2 when revoked,
		// 128/256 when a CRL/OCSP answer could not be used.
		void CheckRevocation(TElX509Certificate cert, TElX509Certificate ca, ref int reason)
		{
			foreach (var url in Locations(cert, X509ObjectIdentifiers.IdADOcsp))
			{
				// Error events always get ErrorCode 1 in this stub; SecureBlackbox passes the code
				// of the actual failure.
				TElOCSPClient client = SBHTTPOCSPClient.__Global.Registered ? new SBHTTPOCSPClient.TElHTTPOCSPClient() : null;
				OnBeforeOCSPClientUse?.Invoke(this, cert, ca, url, ref client);
				try
				{
					if (client == null) throw new InvalidOperationException("No OCSP client");
					var id = new CertificateID(new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1, DerNull.Instance), ca.Bc, cert.Bc.SerialNumber);
					var generator = new OcspReqGenerator();
					generator.AddRequest(id);
					var response = new TElOCSPResponse(client.Send(url, generator.Generate().GetEncoded()));
					var signer = response.Basic.GetCerts().Length > 0 ? new TElX509Certificate(response.Basic.GetCerts()[0].GetEncoded()) : ca;
					bool signerValid = response.Basic.Verify(signer.Bc.GetPublicKey()) && (signer == ca || Verifies(signer, ca));
					OnOCSPResponseSignerValid?.Invoke(this, cert, ca, response, signer, ref signerValid);
					if (!signerValid) { reason |= 256; continue; }
					foreach (var single in response.Basic.Responses)
						if (single.GetCertID().Equals(id))
						{
							if (single.GetCertStatus() is RevokedStatus) reason |= 2;
							OCSPResponses.Add(response);
							OnAfterOCSPResponseUse?.Invoke(this, cert, ca, response);
							return;
						}
					reason |= 256;
				}
				catch (Exception) { OnOCSPError?.Invoke(this, cert, url, client, 1); reason |= 256; }
			}
			var points = CrlDistPoint.FromExtensions(cert.Bc.CertificateStructure.TbsCertificate.Extensions);
			if (points == null) return;
			foreach (var point in points.GetDistributionPoints())
			{
				var names = point.DistributionPointName?.Name as GeneralNames;
				if (names == null) continue;
				foreach (var name in names.GetNames())
				{
					if (name.TagNo != GeneralName.UniformResourceIdentifier) continue;
					string url = name.Name.ToString();
					TElCustomCRLRetriever retriever = SBHTTPCRL.__Global.Registered ? new SBHTTPCRL.TElHTTPCRLRetriever() : null;
					OnBeforeCRLRetrieverUse?.Invoke(this, cert, ca, TSBGeneralName.gnUniformResourceIdentifier, url, ref retriever);
					try
					{
						if (retriever == null) throw new InvalidOperationException("No CRL retriever");
						var crl = new TElCertificateRevocationList(retriever.Retrieve(url));
						OnCRLRetrieved?.Invoke(this, cert, ca, TSBGeneralName.gnUniformResourceIdentifier, url, crl);
						crl.Bc.Verify(ca.Bc.GetPublicKey());
						if (crl.Bc.IsRevoked(cert.Bc)) reason |= 2;
						CRLs.Add(crl);
						OnAfterCRLUse?.Invoke(this, cert, ca, crl);
						return;
					}
					catch (Exception) { OnCRLError?.Invoke(this, cert, url, retriever, 1); reason |= 128; }
				}
			}
		}
	}
}
