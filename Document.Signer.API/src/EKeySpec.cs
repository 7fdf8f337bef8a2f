/*
 * Serializable key purpose, encryption (1) or signature (2). No member has the default value 0.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EKeySpec
  {
    ksEncryption = 0x00000001,
    ksSignature = 0x00000002
  }
}
