/*
 * Document kinds with fixed values: Pdf is 0, Xml is 1 and Bin is 2.
 */
namespace Document.Signer.API
{
  public enum EDocument
  {
    Pdf = 0,
    Xml = 1,
    Bin = 2,
  }
}
