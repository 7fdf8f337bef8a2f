/*
 * Username, password and PIN are read-only; only NewPIN can be assigned.
 */
namespace Document.Signer.API
{
    public interface ILoginCredentials
    {
        string Username { get; }
        string Password { get; }
        string PIN { get; }
        string NewPIN { get; set; }
    }
}
