/*
 * Result codes for public key operations. pkeOK is 0 and each failure has its own code from 1 to
 * 9.
 */
namespace Document.Signer.API
{
  public enum EPKError
  {
    pkeOK = 0,
    pkeNotImplemented = 1,
    pkeKeyNotReady = 2,
    pkeParamsNotReady = 3,
    pkeInvalidKey = 4,
    pkeInvalidKeySize = 5,
    pkeInvalidParams = 6,
    pkeSignatureIncorrect = 7,
    pkeInvalidInput = 8,
    pkeInvalidInputSize = 9
  }
}
