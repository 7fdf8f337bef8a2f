/*
 * Serializable enhanced key usage kinds. Values are implicit and start with xkuOther at 0.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EEnhancedKeyUsage
  {
    xkuOther, xkuServerAuth, xkuClientAuth, xkuCodeSigning, xkuEmailProtection, xkuTimeStamping,
  }
}
