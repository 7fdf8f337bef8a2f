/*
 * Certificate check results grouped by hundreds. vcrOk is 0, key usage faults start at 101, issuer
 * and policy faults at 200, and chain faults at 300. Implicit members count on, so
 * vcrVerifyChainAndRevocationError is 301.
 */
namespace Document.Signer.API
{
  public enum EVerifyCertificateResult
  {
    vcrOk,
    vcrNotForSigning = 101,
    vcrNotForEncryption,
    vcrNotForSigningAndEncryption,
    vcrIssuersNotFound = 200,
    vcrPolicyIdentifiersNotFound,
    vcrPolicyIdentifierNotValid,
    vcrVerifyCertificatePoliciesError,
    vcrCertificateChainNotValid = 300,
    vcrVerifyChainAndRevocationError

  }
}
