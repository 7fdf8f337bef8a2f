/*
 * Smart card error kinds; Undefined is the zero default.
 */
namespace Document.Signer.API
{
	public enum SCErrors
	{
		Undefined,
		UnknownATR,
		DllNotFound
	}
}
