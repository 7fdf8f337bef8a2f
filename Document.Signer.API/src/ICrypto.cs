/*
 * Crypto contract bound to one key. It holds the algorithm settings and a peer's public key, and
 * offers symmetric encryption with key wrapping as well as hashing, signing and verifying. Each of
 * these can run as a single call or as begin, update and final steps.
 */
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
  public interface ICrypto
  {
    ICryptoBlob          MyPublicKey   { get; }
    /// <summary>
    /// Unlike MyPublicKey, this is settable, and so are the three algorithm properties below, so
    /// callers can change peer or algorithms on an existing instance.
    /// </summary>
    ICryptoBlob          OtherPublicKey       { get; set; }     
    ESymAlgorithm        SymAlgorithm  { get; set; }     
    EHashSignAlgorithm   SignAlgorithm { get; set; }     
    EKeyWrapAlgorithm    KeyWrapAlgorithm { get; set; }
   void             GenerateSymKey();
    ICryptoBlob      WrapSymKey();
    void             UnwrapSymKey(ICryptoBlob key);
    /// <summary>
    /// The final flag lets data pass through in several calls, with true on the last chunk.
    /// </summary>
    ICryptoBlob        Encrypt(ICryptoBlob plainText, bool final);
    ICryptoBlob          Decrypt(ICryptoBlob cipherText, bool final);

    void                 HashBegin();
    void                 HashUpdate(ICryptoBlob data);
    ICryptoBlob          HashFinal();
    ICryptoBlob          SignFinal();
    bool                 VerifyFinal(ICryptoBlob signature);

    ICryptoBlob          Hash(ICryptoBlob data);
    ICryptoBlob          Sign(ICryptoBlob data);
    bool                 Verify(ICryptoBlob data, ICryptoBlob signature);

    X509Certificate2     Certificate { get; }
    bool                 KeyPairPresent { get; }    
    ICryptoBlob          GenRandom(int length);
  };
}
