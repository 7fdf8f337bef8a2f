/*
 * Serializable key domain, current user (1) or local machine (2). No member has the default value
 * 0.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EKeyDomain
  {
    kdCurrentUser = 0x00000001,
    kdLocalMachine = 0x00000002,
  }
}
