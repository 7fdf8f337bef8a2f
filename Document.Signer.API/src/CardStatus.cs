/*
 * Card state codes with explicit values, where zero means an empty card.
 */
namespace Document.Signer.API
{
  public enum CardStatus
  {
    CardEmpty = 0,
    CardOk = 1,
    UnknownCard = 2,
    CardOut = 3,
    PKC11DllNotLoad = 4
  };
}
