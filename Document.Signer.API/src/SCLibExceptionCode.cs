/*
 * Failure categories for the card library, from invalid APDUs to driver incompatibility.
 */
namespace Document.Signer.API
{
	public enum SCLibExceptionCode
	{
		InvalidAPDU,
		CardWithdrawn,
		CardCommunicationError,
		DriverError,
		DriverException,
		DriverIncompatible
	}
}
