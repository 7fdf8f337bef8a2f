// Stand-in for SecureBlackbox, namespace SBPKCS11Base: written from Document.Signer.API's calls.
// The module is driven through Pkcs11Interop.
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace SBPKCS11Base
{
	public class EElPKCS11Error : Exception
	{
		public EElPKCS11Error(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
		// The PKCS#11 return value (CKR_*).
		public int ErrorCode { get; private set; }

		internal static EElPKCS11Error From(Pkcs11Exception e) { return new EElPKCS11Error(e.Message, (int)e.RV); }
	}

	public class TElPKCS11SlotInfo
	{
		internal ISlot Slot;
		public string SlotDescription { get; internal set; }
		public bool TokenPresent { get; internal set; }
	}

	// The loaded module: its slots, with or without a token.
	public class TElPKCS11Module
	{
		internal IPkcs11Library Library;
		internal readonly List<TElPKCS11SlotInfo> Slots = new List<TElPKCS11SlotInfo>();

		public int SlotCount { get { return Slots.Count; } }
		public TElPKCS11SlotInfo get_Slot(int index) { return Slots[index]; }
	}

	public class TElPKCS11SessionInfo
	{
		internal ISession Session;
		internal Action LoggedIn;

		// userType as PKCS#11's CKU_* (1 = user).
		public void Login(int userType, string pin)
		{
			try
			{
				Session.Login((CKU)userType, pin);
			}
			catch (Pkcs11Exception e)
			{
				throw EElPKCS11Error.From(e);
			}
			LoggedIn?.Invoke();
		}
	}
}
