/*
 * Contract for a public-key algorithm that holds a key pair and parameters as state. Keys come
 * from GenerateKeys or the Set methods, and the Ready checks tell which parts are loaded.
 * Encryption, signing and verification report failure as EPKError values, and CleanUpKeys discards
 * the keys.
 */
namespace Document.Signer.API
{
    public interface IPKAlgorithm
    {
        void GetKeyConstraints(ref int rnMinSize, ref int rnMaxSize);

        EPKError GenerateKeys(int nSizeBits);
        void CleanUpKeys();

        EPKError GetPublicKey(ref CryptoBlob rPublicKey);
        EPKError GetPrivateKey(ref CryptoBlob rPrivateKey);
        EPKError GetParams(ref CryptoBlob rParams);

        EPKError SetPublicKey(ref CryptoBlob rPublicKey);
        EPKError SetPrivateKey(ref CryptoBlob rPrivateKey);
        EPKError SetParams(ref CryptoBlob rParams);

        bool IsPublicKeyReady();
        bool IsPrivateKeyReady();
        bool AreParamsReady();

        bool DoKeysMatch();

        EPKError PublicEncrypt(byte[] pbySrc, ref CryptoBlob rDest);
        EPKError PrivateDecrypt(byte[] pbySrc, ref CryptoBlob rDest);

        EPKError Sign(byte[] pbyHash, ref CryptoBlob rSignature);
        EPKError Verify(byte[] pbyHash, byte[] pbySignature);
    }
}
