/*
 * Reader-level enumerations covering channel type, mechanics, reader state, access mode, context
 * scope, control codes, card disposition, protocols and authentication devices. Three of them are
 * bit-flag sets.
 */
using System;

namespace Document.Signer.API
{
    public enum SCardChannelType
	{
		IDE = 16,
		Keyboard = 4,
		Parallel = 2,
		PCMCIA = 64,
		SCSI = 8,
		Serial = 1,
		Unknown = 0,
		USB = 32,
		Vendor = 240
	}

	[Flags]
	public enum SCardMechanicalCharacteristics
	{
		None = 0,
		Swallows = 1,
		Ejects = 2,
		Captures = 4
	}

	public enum SCardReaderState
	{
		Unknown,
		Absent,
		Present,
		Swallowed,
		Powered,
		Negotiable,
		Specific
	}

	public enum SCardAccessMode
	{
		/// <summary>
		/// Values are fixed explicitly, so Exclusive is 1 even though it is listed after Shared.
		/// </summary>
		Shared = 2,
		Exclusive = 1,
		Direct = 3
	}

	public enum SCardContextScope
	{
		User,
		Terminal,
		System
	}

	public enum SCardControlCodes
	{
		Confiscate = 3211280,
		Transmit = 3211284,
		Eject = 3211288,
		Swallow = 3211292,
		Read = 3211296,
		Write = 3211300,
		Present = 3211304,
		Absent = 3211308,
		Protocol = 3211312,
		State = 3211320,
		GetLastError = 3211324,
		GetPerfCntr = 3211328,
		Power = 3211268,
		SetAttribute = 3211276,
		GetAttribute = 3211272
	}

	public enum SCardDisposition
	{
		LeaveCard,
		ResetCard,
		UnpowerCard,
		EjectCard,
		Confiscate
	}

	[Flags]
	public enum SCardProtocolIdentifiers
	{
		Undefined = 0,
		T0 = 1,
		T1 = 2,
		Raw = 65536,
		/// <summary>
		/// Default holds the sign bit, the lowest int value, apart from every other protocol bit.
		/// </summary>
		Default = -2147483648,
		/// <summary>
		/// Optimal shares zero with Undefined, so a value cannot tell the two apart.
		/// </summary>
		Optimal = 0
	}

	[Flags]
	public enum SCardAuthDevices
	{
		NoDevices = 0,
		ReservedFU = 1,
		Numeric = 2,
		Keyboard = 4,
		Fingerprint = 8,
		Retinal = 16,
		Image = 32,
		Voice = 64,
		Display = 128,
		EncryptedInput = 32768
	}
}
