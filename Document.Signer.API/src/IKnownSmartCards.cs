/*
 * Gives, for a known card, read-only CSP and SmartCardLibrary strings.
 */
namespace Document.Signer.API
{
    public interface IKnownSmartCards
    {
        string CSP { get; }
        string SmartCardLibrary { get; }
    }
}
