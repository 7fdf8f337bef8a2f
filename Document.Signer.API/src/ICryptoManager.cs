/*
 * High-level contract that works on strings. Callers log in with LoginInfo and credentials, then
 * sign, verify, encrypt to a certificate or decrypt. An ErrorCode property sits beside the bool
 * and string results.
 */
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
  public interface ICryptoManager
  {
    CertUtils CertUtils { get; }
    CertificateVerifier CertificateVerifier { get; }
    ErrorCode ErrorCode {get; }    
    void              SetAlgorithms(EHashSignAlgorithm hashSignAlgorithm, EKeyWrapAlgorithm keyWrapAlgorithm, ESymAlgorithm symAlgorithm);
    bool              Login(LoginInfo loginInfo);
    bool              Login(LoginInfo loginInfo, ILoginCredentials credentials, out ICrypto crypto);
    string            Sign(LoginInfo loginInfo, string data, ILoginCredentials credentials);
    bool              VerifySignature(X509Certificate2 certificate, string data, string signature);
    /// <summary>
    /// Returns the cipher text and passes out the wrapped symmetric key, and Decrypt needs both.
    /// </summary>
    string            Encrypt(X509Certificate2 certificate, string data, out string wrappedKey);
    string            Decrypt(LoginInfo loginInfo, string cipher, string wrappedKey, ILoginCredentials credentials);
  }
}
