/*
 * Contract for listing cryptographic service providers and their key containers, and for opening,
 * creating or verifying key contexts. Each open or create call returns an ICSPKeyContext, which
 * carries its own Destroy method. The keyDomain argument chooses between the current user's keys
 * and the machine's keys.
 */
using System.Security.Cryptography.X509Certificates;

namespace Document.Signer.API
{
  public interface ICSPManager
  {
    string               DefaultCSP(EKeyDomain keyDomain);
    string[]             EnumCSPs();
    string[]             EnumKeyContainers(string CSP, EKeyDomain keyDomain);
    ICSPKeyContext       OpenKeyContext(string CSP, string keyContainer, EKeySpec keySpec, EKeyDomain keyDomain, bool silent);
    ICSPKeyContext       OpenDefaultKeyContext(string CSP, EKeySpec keySpec, EKeyDomain keyDomain, bool silent);
    ICSPKeyContext       OpenVerifyContext(string CSP);       
    ICSPKeyContext       OpenDefaultVerifyContext();
    /// <summary>
    /// keySize is a short, so no size above 32767 bits can be passed. The request also carries the
    /// PIN and the exportable and user-protected choices.
    /// </summary>
    ICSPKeyContext       CreateNewKeyContext(short keySize, string CSP, EKeySpec keySpec, EKeyDomain keyDomain, bool exportable, bool userProtected, bool silent, string PIN);
    void                 ImportCertificate(X509Certificate2 certificate, EKeyDomain keyDomain);
    void                 RegisterCertificate(string CSP, string PIN);    
  }
}
