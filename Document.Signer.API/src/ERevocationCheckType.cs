/*
 * Serializable revocation check mode, online or cached, taken by ICertManager.BuildChainRev.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum ERevocationCheckType
  {
    rcOnline = 1,
    rcCached = 2
  }
}
