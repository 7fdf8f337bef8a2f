using System;
using System.Collections;
using System.Text;

namespace Document.Signer.API
{
	/// <summary>
	/// The PC/SC resource manager: one context, the readers it lists and their states.
	/// </summary>
	public class SCResMgr : IDisposable
	{
		private IntPtr _context = IntPtr.Zero;

		/// <summary>The scope values follow SCARD_SCOPE_USER, _TERMINAL and _SYSTEM.</summary>
		public bool EstablishContext(SCardContextScope scope)
		{
			ReleaseContext();
			return Winscard.SCardEstablishContext((uint)scope, IntPtr.Zero, IntPtr.Zero, out _context) == Winscard.SCARD_S_SUCCESS;
		}

		/// <summary>Appends each reader name to the list and returns how many there are.</summary>
		public int ListReaders(ArrayList readers)
		{
			uint length = 0;
			uint rc = Winscard.SCardListReaders(_context, null, (byte[])null, ref length);
			if (rc == Winscard.SCARD_E_NO_READERS_AVAILABLE)
				return 0;
			SCardException.RaiseWin32ResponseCode(rc);
			byte[] buffer = new byte[length];
			rc = Winscard.SCardListReaders(_context, null, buffer, ref length);
			SCardException.RaiseWin32ResponseCode(rc);
			int count = 0;
			foreach (string name in Encoding.ASCII.GetString(buffer, 0, (int)length).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				readers.Add(name);
				count++;
			}
			return count;
		}

		/// <summary>Fills the event state and the ATR of each reader; true when PC/SC answered.</summary>
		public bool GetStatusChange(int timeout, SCStateInfo[] states)
		{
			Structures.SCARD_READERSTATE[] rs = new Structures.SCARD_READERSTATE[states.Length];
			for (int i = 0; i < states.Length; i++)
			{
				rs[i].szReader = states[i].sReaderName;
				rs[i].dwCurrentState = (uint)states[i].nCurrentState;
				rs[i].rgbAtr = new byte[36];
			}
			uint rc = Winscard.SCardGetStatusChange(_context, (uint)timeout, rs, (uint)rs.Length);
			if (rc != Winscard.SCARD_S_SUCCESS)
				return false;
			for (int i = 0; i < states.Length; i++)
			{
				states[i].nEventState = rs[i].dwEventState;
				states[i].vbATR = new byte[Math.Min(rs[i].cbAtr, 36)];
				Array.Copy(rs[i].rgbAtr, states[i].vbATR, states[i].vbATR.Length);
			}
			return true;
		}

		public bool GetStatusChange(int timeout, ref SCStateInfo state)
		{
			SCStateInfo[] states = new SCStateInfo[] { state };
			bool result = GetStatusChange(timeout, states);
			state = states[0];
			return result;
		}

		public void ReleaseContext()
		{
			if (_context != IntPtr.Zero)
			{
				Winscard.SCardReleaseContext(_context);
				_context = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			ReleaseContext();
		}
	}

	/// <summary>Low word of the PC/SC error codes (0x8010xxxx).</summary>
	public enum SCardResponseCode
	{
		InvalidHandle = 3
	}

	public static class SCUtil
	{
		/// <summary>Hex text of the bytes, such as an ATR.</summary>
		public static string FromByteArray(byte[] data)
		{
			return data == null ? string.Empty : BitConverter.ToString(data).Replace("-", "");
		}
	}
}

namespace WinSCard
{
	/// <summary>PC/SC reader state bits (SCARD_STATE_*).</summary>
	[Flags]
	public enum SmartCardStates : uint
	{
		Absent = 0x10,
		Present = 0x20,
		Exclusive = 0x80,
		InUse = 0x100,
		Mute = 0x200
	}
}
