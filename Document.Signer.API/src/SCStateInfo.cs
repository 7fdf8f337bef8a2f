/*
 * Snapshot of one reader: name, state flags, raw event state and ATR bytes.
 */
namespace Document.Signer.API
{
	public struct SCStateInfo
	{
		public string sReaderName;

		public SCStates nCurrentState;

		public uint nEventState;

		public byte[] vbATR;
	}
}
