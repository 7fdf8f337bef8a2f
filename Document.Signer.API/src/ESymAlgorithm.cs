/*
 * Serializable symmetric ciphers. Numbering starts at 1 and then counts on, so DES3_CBC is 5.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum ESymAlgorithm
  {
    IDEA_CFB_NetSeT = 1,
    RC2_CBC,
    RC4,
    DES_CBC,
    DES3_CBC
  }
}
