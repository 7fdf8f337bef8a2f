/*
 * Serializable hash-and-sign algorithms. HashSignUnknown takes the default value, 0.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EHashSignAlgorithm
  {
    HashSignUnknown,
    RSA_SHA1_NetSeT,
    RSA_MD2,
    RSA_MD5,
    RSA_SHA1,
  }
}
