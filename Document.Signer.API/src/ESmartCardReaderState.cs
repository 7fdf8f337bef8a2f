/*
 * Smart card reader states with implicit values, from None at 0 to CardMute at 4.
 */
namespace Document.Signer.API
{
  public enum ESmartCardReaderState
  {
    None,
    CardIn,
    CardOut,
    CardInUse,
    CardMute
  }
}
