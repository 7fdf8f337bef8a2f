/*
 * Certificate helper contract. It turns raw bytes or an ICryptoBlob into X509Certificate2 objects,
 * opens system or LDAP stores, and builds chains with or without revocation checking. It also
 * links a certificate back to its public key or to the key context that holds its private key.
 */
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
  public interface ICertManager
  {
    X509Certificate2 CreateCertificate(ICryptoBlob blobCert);
    X509Certificate2 CreateCertificate(byte[] rawCert);
    X509Store        OpenSystemStore(string name, EKeyDomain keyDomain);
    X509Store        OpenLDAPStore(string url);
    X509Chain        BuildChainNoRev(X509Certificate2 certificate, EKeyDomain keyDomain);
    /// <summary>
    /// Unlike BuildChainNoRev, this variant also checks revocation, online or from cache as
    /// revocationCheckType chooses.
    /// </summary>
    X509Chain        BuildChainRev(X509Certificate2 certificate, EKeyDomain keyDomain, ERevocationCheckType revocationCheckType);
    void             UIView(X509Certificate2 cert);
    ICSPKeyContext   GetKeyContext(X509Certificate2 certificate);
    ICryptoBlob      GetPublicKey(X509Certificate2 certificate);
    string           GetSubject(X509Certificate2 certificate);
    string           GetIssuer(X509Certificate2 certificate);
    string           GetCommonName(string subjectString);
    bool             IsCA(byte[] rawCertificate);
  }
}
