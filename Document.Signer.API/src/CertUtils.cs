using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Document.Signer.API
{
	/// <summary>
	/// The class contains wrapper around CertManager.
	/// </summary>
	public sealed class CertUtils
	{
		/// <summary>
        /// The certificate manager.
        /// </summary>
        private CertManager certManager = new CertManager();	

	    /// <summary>
        /// Gets the certificate by thumbprint from specified store
        /// </summary>
        /// <param name="storeName">The store name.</param>
        /// <param name="keyDomain">The key domain.</param>
        /// <param name="thumbprint">The thumbprint string hex.</param>
        /// <returns>The certificate, or null if not found.</returns>
        public X509Certificate2 GetCertificateFromStoreByThumbprint(string storeName, EKeyDomain keyDomain, string thumbprint)
        {
            X509Certificate2 certificate = null;
            try
            {
                // Open store (say, the Personal (MY) system store) for the current user
                X509Store store = certManager.OpenSystemStore(storeName, keyDomain);

                // Find certificates in a store
                X509Certificate2Collection certificates = store.Certificates;

                // Enumerate all certificates
                foreach (X509Certificate2 cert in certificates)
                {
                    // Thumbprints are compared ignoring case, so upper or lower case hex both
                    // match, but spaces or separators in the input do not.
                    if (cert.Thumbprint.ToLower() == thumbprint.ToLower())
                    {
                        // The first match is returned, and the store is left open after the
                        // search.
                        certificate = cert; break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.Message);
                throw;
            }

            return certificate;
        }

        /// <summary>
        /// Gets the certificate by subject from specified store
        /// </summary>
        /// <param name="storeName">The store name.</param>
        /// <param name="keyDomain">The key domain.</param>
        /// <param name="subject">The subject string.</param>
        /// <returns>The certificate, or null if not found.</returns>
        public X509Certificate2 GetCertificateFromStoreBySubject(string storeName, EKeyDomain keyDomain, string subject)
        {
            X509Certificate2 certificate = null;
            try
            {
                // Open store (say, the Personal (MY) system store) for the current user
                X509Store store = certManager.OpenSystemStore(storeName, keyDomain);

                // Find certificates in a store
                X509Certificate2Collection certificates = store.Certificates;

                // Enumerate all certificates
                foreach (X509Certificate2 cert in certificates)
                {
                    // The subject must match exactly, including case, spacing and attribute order,
                    // as Subject formats it.
                    if (cert.Subject == subject)
                    {
                        certificate = cert; break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.Message);
                throw;
            }

            return certificate;
        }

        /// <summary>
        /// Converts a base 64 encoded string to a certificate.
        /// </summary>
        /// <param name="base64Cert">Certificate in base64 representation.</param>
        /// <returns>Certificate.</returns>
        public X509Certificate2 CertificateFromBase64(string base64Cert)
        {
            // An empty string is rejected with the same exception as null.
            if (string.IsNullOrEmpty(base64Cert))
            {
                throw new ArgumentNullException();
            }

            X509Certificate2 certificate = null;
            try
            {
                // Invalid base64 or certificate bytes throw; the error is traced and rethrown
                // unchanged.
                certificate = new X509Certificate2(Convert.FromBase64String(base64Cert));
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.Message);
                throw;
            }

            return certificate;
        }

        /// <summary>
        /// Converts a certificate to a base 64 encoded string.
        /// </summary>
        /// <param name="certificate">Certificate</param>
        /// <returns>String with certificate in base64 encoding.</returns>
        public string CertificateToBase64(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException();
            }

            string base64cert = null;
            try
            {
                // RawData is the DER encoding, so the text holds no PEM header lines.
                base64cert = Convert.ToBase64String(certificate.RawData);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.Message);
                throw;
            }
            return base64cert;
        }

        /// <summary>
        /// Shows UI for certificate.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        public void ShowCertificate(X509Certificate2 certificate)
        {
            // Errors from the viewer are raised as exceptions with localized messages.
            certManager.UIView(certificate);
        }

        /// <summary>
        /// Returns Dname (like 'OID.2.5.4.3=SomeName, OID.2.23.133.1.2=1.0.0, O=Some Organization, OID.2.5.4.4=2, OID.1.2.840.113549.1.9.1=someaddress@example.com, L=Moscow, S=RU, OID.2.23.133.2.1=1.1.1, C=CZ') for this X509Certificate2.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The subject.</returns>
        public string GetSubject(X509Certificate2 certificate)
        {
            // Failures give null, because the manager catches them.
            return certManager.GetSubject(certificate);
        }

        /// <summary>
        /// Returns Dname (like 'OID.2.5.4.3=Name CA, OID.2.23.133.1.2=0, O=Name, OID.2.5.4.4=Name, L=Moscow, S=RU, OID.2.23.133.2.1=1.1.1, C=RU') for this X509Certificate2.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The issuer.</returns>
        public string GetIssuer(X509Certificate2 certificate)
        {
            return certManager.GetIssuer(certificate);
        }
	}
}
