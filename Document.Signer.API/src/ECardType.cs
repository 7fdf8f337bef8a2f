/*
 * Card type codes with explicit values, where zero means the type is unknown.
 */
namespace Document.Signer.API
{
  public enum ECardType
  {
    Unknown = 0,
    Gemplus = 1,
    SafeSign = 2,
    Keycorp = 3,
    NetSetJava = 4,
    Axalto = 5,
    Gemalto = 6,
    TrustEdgeID = 7,
    Personal = 8,
    RSIdCard = 9,
  }
}
