/*
 * A serializable choice between a system certificate store and an LDAP store.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum ECertStoreType
  {
    csSystem,
    csLDAP,
  }
}
