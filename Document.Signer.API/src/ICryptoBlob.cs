/*
 * One binary value seen as Base64, hex, a byte array, UTF-8 text or Unicode text, with every view
 * settable.
 */
namespace Document.Signer.API
{
  public interface ICryptoBlob
  {
        string Base64String { get; set; }
        string HexString { get; set; }
        byte[] ByteArray { get; set; }
        string UTF8String { get; set; }
        string UnicodeString { get; set; }
  }
}
