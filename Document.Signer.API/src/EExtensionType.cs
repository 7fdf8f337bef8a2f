/*
 * Serializable certificate extension kinds. Values are implicit and start with xtOther at 0.
 */
using System;

namespace Document.Signer.API
{
  [Serializable()]
  public enum EExtensionType
  {
    xtOther, xtBasicConstraints, xtKeyUsage, xtEnhancedKeyUsage, xtCertPolicies
  }
}
