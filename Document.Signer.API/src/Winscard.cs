/*
 * Declares the PC/SC functions of winscard.dll, which return their status as a uint to compare
 * with SCARD_S_SUCCESS instead of throwing. The reader, status and connect calls all take the
 * context from SCardEstablishContext, so it must exist before them and be released last with
 * SCardReleaseContext. A card handle from SCardConnect is closed with SCardDisconnect and a
 * disposition such as SCARD_LEAVE_CARD.
 */
using System;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	/// <summary>
	/// PC/SC imports from winscard.dll with the Windows sizes: DWORD is 4 bytes, handles are
	/// pointer sized.
	/// </summary>
	public class Winscard
	{
		public const uint SCARD_S_SUCCESS = 0;
		/// <summary>
		/// SCardListReaders returns this when no reader is attached, and SCResMgr.ListReaders then
		/// reports 0 readers instead of raising an error.
		/// </summary>
		public const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
		public const uint SCARD_SCOPE_SYSTEM = 2;
		public const uint SCARD_SHARE_SHARED = SCARD_SHARE.SCARD_SHARE_SHARED;
		/// <summary>
		/// When OR-ed together as dwPreferredProtocols, 1 | 2 = 3 lets the card choose T=0 or T=1;
		/// the chosen protocol comes back in pdwActiveProtocol.
		/// </summary>
		public const uint SCARD_PROTOCOL_T0 = SCARD_PROTOCOL.SCARD_PROTOCOL_T0;
		public const uint SCARD_PROTOCOL_T1 = SCARD_PROTOCOL.SCARD_PROTOCOL_T1;
		public const uint SCARD_LEAVE_CARD = SCARD_DISPOSITION.SCARD_LEAVE_CARD;

		public static class SCARD_SHARE
		{
			public const uint SCARD_SHARE_SHARED = 2;
		}

		public static class SCARD_PROTOCOL
		{
			public const uint SCARD_PROTOCOL_T0 = 1;
			public const uint SCARD_PROTOCOL_T1 = 2;
		}

		public static class SCARD_DISPOSITION
		{
			public const uint SCARD_LEAVE_CARD = 0;
			public const uint SCARD_RESET_CARD = 1;
		}

		[DllImport("winscard.dll")]
		public static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

		[DllImport("winscard.dll")]
		public static extern uint SCardReleaseContext(IntPtr hContext);

		/// <summary>With pcchReaders = 0xFFFFFFFF (auto-allocate) the list is allocated by PC/SC and freed with SCardFreeMemory.</summary>
		[DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
		public static extern uint SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr mszReaders, ref uint pcchReaders);

		/// <summary>
		/// Call first with a null buffer to get the length in characters, then with a buffer of
		/// that length. The result holds the reader names separated by nulls and ended by a second
		/// null.
		/// </summary>
		[DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
		public static extern uint SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

		[DllImport("winscard.dll")]
		public static extern uint SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

		[DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
		public static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

		[DllImport("winscard.dll")]
		public static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

		[DllImport("winscard.dll")]
		public static extern uint SCardGetAttrib(IntPtr hCard, uint dwAttrId, ref IntPtr pbAttr, ref uint pcbAttrLen);

		/// <summary>
		/// [In, Out] copies dwEventState and the ATR back into the array; dwTimeout is in
		/// milliseconds.
		/// </summary>
		[DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
		public static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] Structures.SCARD_READERSTATE[] rgReaderStates, uint cReaders);
	}
}
