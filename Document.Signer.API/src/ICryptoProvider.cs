/*
 * Declares a contract for signing, verifying, encrypting and decrypting text, with each operation
 * taking either a certificate object or a base64 certificate string. Three settable properties
 * choose the hash-sign, key-wrap and symmetric algorithms.
 */
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
    internal interface ICryptoProvider
    {
        EHashSignAlgorithm HashSignAlgorithm { get; set; }
        EKeyWrapAlgorithm KeyWrapAlgorithm { get; set; }
        ESymAlgorithm SymAlgorithm { get; set; }

        string Sign(X509Certificate2 certificate, string data, ILoginCredentials credentials);
        string Sign(string base64Cert, string data, ILoginCredentials credentials);
        bool VerifySignature(string base64Cert, string data, string signature);
        bool VerifySignature(X509Certificate2 certificate, string data, string signature);

        string Decrypt(X509Certificate2 certificate, string cipher, string wrappedKey, ILoginCredentials credentials);
        string Decrypt(string base64Cert, string cipher, string wrappedKey, ILoginCredentials credentials);
        /// <summary>
        /// Encrypt returns the wrapped key through its out parameter, and Decrypt takes a
        /// wrappedKey alongside the cipher.
        /// </summary>
        string Encrypt(X509Certificate2 certificate, string data, out string wrappedKey);
        string Encrypt(string base64Cert, string data, out string wrappedKey);
    }
}
