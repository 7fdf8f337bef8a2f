/*
 * Key usage to check for: kuSign, kuCrypto or kuAll, with implicit values 0 to 2.
 */
namespace Document.Signer.API
{
  public enum EKeyUsageCheckType
  {
    kuSign,
    kuCrypto,
    kuAll
  }
}
