/*
 * Serializable verification outcomes. vfOK is 0 and every other member is a single bit, so
 * outcomes can be ORed together; for example, vfRevoked | vfInvalidSignature gives 0x0C.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EVerifyFlags
  {
    vfOK = 0,
    vfExpiredOrNotYetIssued = 0x00000001,
    vfExpiryPeriodsNotNested = 0x00000002,
    vfRevoked = 0x00000004,
    vfInvalidSignature = 0x00000008,
    vfBasedOnUntrustedRoot = 0x00000020,
    vfCannotCheckRevocation = 0x00000040,
    vfCyclicChain = 0x00000080,
    vfPartialChain = 0x00010000
  }
}
