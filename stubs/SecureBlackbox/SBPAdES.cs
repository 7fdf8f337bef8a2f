// Stand-in for SecureBlackbox, namespace SBPAdES: written from Document.Signer.API's calls.
namespace SBPAdES
{
	// pastBasic: adbe.pkcs7.detached; pastEnhanced: ETSI.CAdES.detached.
	public enum TSBPAdESSignatureType { pastBasic, pastEnhanced }
}
