/*
 * Serializable algorithms for wrapping a symmetric key, numbered from 1.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EKeyWrapAlgorithm
  {
    RSA_NetSeT_OAEP = 1,
    RSAEncryption = 2
  }
}
