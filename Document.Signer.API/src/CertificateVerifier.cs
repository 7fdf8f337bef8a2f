using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Document.Signer.API
{
    /// <summary>
    /// The main class for verification of certificate by time/encrypt/chain/attributes
    /// </summary>
    public sealed class CertificateVerifier
    {
        ICertManager _certManager;
        X509Certificate2 _certificate;
        ERevocationCheckType _revocationCheckType;
        Properties.Strings _strings;
        Type _type;

        /// <summary>
        /// Status of complete system verification of certificate
        /// </summary>
        bool _valid = false;
        /// <summary>
        /// Status of verification of certificate by time
        /// </summary>
        bool _validByTime = false;
        /// <summary>
        /// Status of verification of certifcate by encrypted chain (for online revocation is online-request)
        /// </summary>
        bool _validChain = false;
        /// <summary>
        /// Status, is approved CA's/issuer
        /// </summary>
        bool _isQualifiedIssuer = false;
        /// <summary>
        /// If certificate is invalid by chain, is activate strings of invalid structures (activate for debugin in disconnected offline-mode)
        /// </summary>
        string _chainStatusInformation = null;

        /// <summary>
        /// Constructor of certificate verifier
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        public CertificateVerifier(X509Certificate2 certificate)
        {
            // With no revocation type given, checking defaults to online, so building the chain
            // may contact revocation servers.
            _certManager = new CertManager();
            _certificate = certificate;
            _revocationCheckType = ERevocationCheckType.rcOnline;
            InitializeResources();
            // Verification runs once here, so every status property is fixed at construction; a
            // later change of clock, store or revocation data needs a new verifier.
            CheckCertificate();
        }

        /// <summary>
        /// Constructor of certificate verifier
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="revocationCheckType">How revocation is checked.</param>
        public CertificateVerifier(X509Certificate2 certificate, ERevocationCheckType revocationCheckType)
        {
            _certManager = new CertManager();
            _certificate = certificate;
            _revocationCheckType = revocationCheckType;
            InitializeResources();
            CheckCertificate();
        }

        /// <summary>
        /// Get status of verification
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
        }

        /// <summary>
        /// Get status of verification certificate by time
        /// </summary>
        public bool ValidByTime
        {
            get { return _validByTime; }
        }

        /// <summary>
        /// Get status of verification certificate chain
        /// </summary>
        public bool ValidChain
        {
            get { return _validChain; }
        }

        /// <summary>
        /// Get status of approved CA's (issuers)
        /// </summary>
        public bool IsQualifiedIssuer
        {
            get { return _isQualifiedIssuer; }
        }

        /// <summary>
        /// Get string of status of invalid structures
        /// </summary>
        public string ChainStatusInformation
        {
            get { return _chainStatusInformation; }
        }

        /// <summary>
        /// A fully valid result prints one line; otherwise it prints one line per check, and the
        /// chain details only when a chain status was recorded.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            if (_valid)
                result.AppendLine( Properties.Strings.CertificateVerifier_ToString_ValidCert);
            else
            {
                // Checks after a failed one never run, so a later line can read invalid only
                // because the check that would set it was skipped.
                result.AppendLine( Properties.Strings.CertificateVerifier_ToString_ValidByTime + GetStatusString( _validByTime));
                result.AppendLine( Properties.Strings.CertificateVerifier_ToString_ValidCertChain + GetStatusString( _validChain));
                result.AppendLine( Properties.Strings.CertificateVerifier_ToString_IsQualifiedIssuer + GetStatusString( _isQualifiedIssuer));
                
                if (!string.IsNullOrEmpty(_chainStatusInformation))
                    result.AppendLine( Properties.Strings.CertificateVerifier_ToString_RevocationStatusInformation + _chainStatusInformation);
            }

            return result.ToString();
        }

        private string GetStatusString(bool status)
        {
            return status ? Properties.Strings.CertificateVerifier_ToString_Certificate_Valid : Properties.Strings.CertificateVerifier_ToString_Certificate_Invalid;
        }

        /// <summary>
        /// Initialization of localized strings resources for localized textual representation of verification certificate
        /// </summary>
        private void InitializeResources()
        {
            _strings = new Document.Signer.API.Properties.Strings();
            _type = _strings.GetType();
        }

        private string GetResourceString(string name)
        {
            // The lookup is by generated property name, so renaming a resource entry silently
            // drops its text.
            System.Reflection.PropertyInfo pi = _type.GetProperty(name,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // A resource with no matching property yields an empty string, so a status flag
            // without a localized entry adds a blank line instead of failing.
            return pi == null ? string.Empty : pi.GetValue(_strings, null).ToString();
        }

        #region Verify methods

        /// <summary>
        /// Verification of certificate by time, chain and approved CAs
        /// </summary>
        private void CheckCertificate()
        {
            DateTime notBefore = _certificate.NotBefore;
            DateTime notAfter = _certificate.NotAfter;
            // Local time is compared with NotBefore and NotAfter, which X509Certificate2 also
            // reports in local time.
            DateTime now = DateTime.Now;

            //Проверть срок истечения времени действия сертификата
            //Check valid time of certificate
            _validByTime = now > notBefore && now < notAfter;

            // An expired or not yet valid certificate stops here, leaving the chain and issuer
            // results false and the chain text null.
            if (!_validByTime) return;

            // The chain is always built in the current user context, whatever store the
            // certificate came from.
            X509Chain chain = _certManager.BuildChainRev(_certificate, EKeyDomain.kdCurrentUser, _revocationCheckType);

            //Check valid status chain and attribute of certificate
            if (chain.ChainStatus.Length == 0)
                _validChain = true;
            else
            {
                bool chainValid = true;

                // Only these flags fail the chain. RevocationStatusUnknown, OfflineRevocation,
                // NotValidForUsage and the name and policy constraint flags are only reported, so
                // an unreachable revocation server alone does not make the chain invalid.
                X509ChainStatusFlags failingFlags =
                    X509ChainStatusFlags.NotTimeValid |
                    X509ChainStatusFlags.NotTimeNested |
                    X509ChainStatusFlags.Revoked |
                    X509ChainStatusFlags.NotSignatureValid |
                    X509ChainStatusFlags.UntrustedRoot |
                    X509ChainStatusFlags.Cyclic |
                    X509ChainStatusFlags.InvalidBasicConstraints |
                    X509ChainStatusFlags.PartialChain |
                    X509ChainStatusFlags.CtlNotTimeValid |
                    X509ChainStatusFlags.CtlNotSignatureValid;

                StringBuilder chainFlags = new StringBuilder();
                foreach (X509ChainStatus status in chain.ChainStatus)
                {
                    // Each status entry is tested on its own, and one failing flag in any entry
                    // marks the whole chain invalid.
                    if ((status.Status & failingFlags) != 0)
                        chainValid = false;

                    // The text for every entry is collected, including those that do not fail the
                    // chain, so the details can show non-fatal warnings too.
                    chainFlags.Append(ResolveStatusInformations(status.Status));
                }

                _chainStatusInformation = chainFlags.ToString();

                _validChain = chainValid;
            }

            //Check register of CAs
            if (!_validChain) return;
            // The issuer name has its spaces removed and is lowercased before lookup, so the known
            // authority list must use keys in that form, for example "CN=Test CA, C=CZ" becomes
            // "cn=testca,c=cz".
            string issuer = _certManager.GetIssuer(_certificate);
            KnownQualifiedCAs knownQCAs = new KnownQualifiedCAs();
            // GetIssuer returns null on error; that issuer is looked up as null and so is not
            // qualified.
            QualifiedCAParameters qcaParameters = knownQCAs.GetQualifiedCAParameters(issuer == null ? null : issuer.Replace(" ", "").ToLower());
            if (qcaParameters == null)
            {
                _isQualifiedIssuer = false;
            }
            else
            {
                _isQualifiedIssuer = true;
            }

            //The get result of verification
            _valid = _isQualifiedIssuer;
        }

        /// <summary>
        /// Resolving invalid structures/attributes of certificate
        /// </summary>
        /// <param name="x509ChainStatusFlags">The chain status flags.</param>
        /// <returns>Localized descriptions of the set flags.</returns>
        private string ResolveStatusInformations(X509ChainStatusFlags x509ChainStatusFlags)
        {
            // Every set flag adds one localized line, so a value with several flags set produces
            // several lines in flag order.
            StringBuilder response = new StringBuilder();

            // The resource names are this prefix joined to the enum member name, for example
            // "CertificateVerifier_ChainStatus_Revoked".
            string prefix = "CertificateVerifier_ChainStatus_";

            // NoError = 0,
            if (x509ChainStatusFlags == X509ChainStatusFlags.NoError)
            {
                // NoError has the value zero and cannot be tested with a mask, so it is matched by
                // equality.
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NoError.ToString()));
            }

            // NotTimeValid = 1, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.NotTimeValid) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NotTimeValid.ToString()));

            // NotTimeNested = 2, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.NotTimeNested) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NotTimeNested.ToString()));

            // Revoked = 4, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.Revoked) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.Revoked.ToString()));

            // NotSignatureValid = 8, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.NotSignatureValid) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NotSignatureValid.ToString()));

            // NotValidForUsage = 16,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.NotValidForUsage) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NotValidForUsage.ToString()));

            // UntrustedRoot = 0x20,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.UntrustedRoot) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.UntrustedRoot.ToString()));

            // RevocationStatusUnknown = 0x40, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.RevocationStatusUnknown) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.RevocationStatusUnknown.ToString()));

            // Cyclic = 0x80,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.Cyclic) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.Cyclic.ToString()));

            // InvalidExtension = 0x100,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.InvalidExtension) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.InvalidExtension.ToString()));

            // InvalidPolicyConstraints = 0x200,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.InvalidPolicyConstraints) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.InvalidPolicyConstraints.ToString()));

            // InvalidBasicConstraints = 0x400, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.InvalidBasicConstraints) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.InvalidBasicConstraints.ToString()));

            // InvalidNameConstraints = 0x800, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.InvalidNameConstraints) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.InvalidNameConstraints.ToString()));

            // HasNotSupportedNameConstraint = 0x1000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.HasNotSupportedNameConstraint) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.HasNotSupportedNameConstraint.ToString()));

            // HasNotDefinedNameConstraint = 0x2000, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.HasNotDefinedNameConstraint) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.HasNotDefinedNameConstraint.ToString()));

            // HasNotPermittedNameConstraint = 0x4000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.HasNotPermittedNameConstraint) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.HasNotPermittedNameConstraint.ToString()));

            // HasExcludedNameConstraint = 0x8000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.HasExcludedNameConstraint) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.HasExcludedNameConstraint.ToString()));

            // PartialChain = 0x10000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.PartialChain) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.PartialChain.ToString()));

            // CtlNotTimeValid = 0x20000, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.CtlNotTimeValid) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.CtlNotTimeValid.ToString()));

            // CtlNotSignatureValid = 0x40000, 
            if ((x509ChainStatusFlags & X509ChainStatusFlags.CtlNotSignatureValid) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.CtlNotSignatureValid.ToString()));

            // CtlNotValidForUsage = 0x80000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.CtlNotValidForUsage) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.CtlNotValidForUsage.ToString()));

            // OfflineRevocation = 0x1000000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.OfflineRevocation) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.OfflineRevocation.ToString()));

            // NoIssuanceChainPolicy = 0x2000000,
            if ((x509ChainStatusFlags & X509ChainStatusFlags.NoIssuanceChainPolicy) != 0)
                response.AppendLine(GetResourceString(prefix + X509ChainStatusFlags.NoIssuanceChainPolicy.ToString()));

            return response.ToString();
        }

        #endregion
    }
}
