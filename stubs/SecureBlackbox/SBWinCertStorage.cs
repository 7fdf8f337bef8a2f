// Stand-in for SecureBlackbox, namespace SBWinCertStorage: written from Document.Signer.API's calls.
// The Windows system stores are Mono's X509Store of the current user.
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using SBCustomCertStorage;
using SBX509;

namespace SBWinCertStorage
{
	public class TElStringList
	{
		internal readonly List<string> items = new List<string>();
		internal System.Action Changed;
		int updating;

		public void Clear() { items.Clear(); if (updating == 0) Changed?.Invoke(); }
		public int Add(string s) { items.Add(s); if (updating == 0) Changed?.Invoke(); return items.Count - 1; }
		public void BeginUpdate() { updating++; }
		public void EndUpdate() { if (--updating == 0) Changed?.Invoke(); }
	}

	public class TElWinCertStorage : TElCustomCertStorage
	{
		readonly TElStringList systemStores = new TElStringList();

		public TElWinCertStorage() { systemStores.Changed = Reload; }

		public TElStringList SystemStores { get { return systemStores; } }

		void Reload()
		{
			certs.Clear();
			foreach (string name in systemStores.items)
			{
				var store = new X509Store(name, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);
				foreach (var c in store.Certificates)
				{
					var e = new TElX509Certificate();
					e.FromX509Certificate2(c);
					certs.Add(e);
				}
				store.Close();
			}
		}

		public int FindByHashSHA1(byte[] hash)
		{
			for (int i = 0; i < certs.Count; i++)
				if (SBUtils.Unit.CompareContent(certs[i].GetHashSHA1(), hash)) return i;
			return -1;
		}
	}
}
