/*
 * Bit flags for certificate checks that combine with OR; for example, KeyUsage | Chain gives 9.
 */
using System;

namespace Document.Signer.API
{
  [Flags]
  public enum EVerifyCertificateFlags
  {
    None = 0x00000000,
    KeyUsage = 0x00000001,
    RevocationOnline = 0x00000002,
    RevocationCached = 0x00000004,
    Chain = 0x00000008
  }
}
