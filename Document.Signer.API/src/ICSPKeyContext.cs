/*
 * A handle to one key in a named provider: where the key lives, a PIN setter, an ICrypto for the
 * key's operations, and Destroy.
 */
namespace Document.Signer.API
{
  public interface ICSPKeyContext
  {
    string CSP                { get; }
    string KeyContainer       { get; }
    EKeyDomain KeyDomain      { get; }
    EKeySpec KeySpec          { get; }
    bool IsVerifyContext      { get; }

    ICrypto GetCrypto();
    void SetPIN(string PIN);

    void Destroy();
  }
}
