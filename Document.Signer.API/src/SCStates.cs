/*
 * Reader state bits meant to be combined; Unaware, being zero, means no bit is set.
 */
using System;

namespace Document.Signer.API
{
	[Flags]
	public enum SCStates
	{
		Unaware = 0,
		Ignore = 1,
		Changed = 2,
		Unknown = 4,
		Unavailable = 8,
		Empty = 16,
		Present = 32,
		AtrMatch = 64,
		Exclusive = 128,
		InUse = 256,
		Mute = 512,
		Unpowered = 1024
	}
}
