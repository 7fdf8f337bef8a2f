// Stand-in for SecureBlackbox, namespace SBPKCS11CertStorage: written from Document.Signer.API's calls.
// The token's certificates, each with its private key (same CKA_ID), through Pkcs11Interop.
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using SBCryptoProvPKCS11;
using SBCustomCertStorage;
using SBPKCS11Base;
using SBX509;

namespace SBPKCS11CertStorage
{
	public class TElPKCS11CertStorage : TElCustomCertStorage
	{
		static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
		TElPKCS11Module module;
		ISession session;

		public TElPKCS11CryptoProvider CryptoProvider { get; set; }
		public string DLLName { get; set; }
		public TElPKCS11Module Module { get { return module; } }

		// Loads the module. One named as a Windows DLL is called as the card modules are built for the
		// project (4-byte CK_ULONG, structures in natural alignment, as its own PKCS#11 declarations).
		public void Open()
		{
			Close();
			Platform.NativeULongSize = DLLName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? 4 : IntPtr.Size;
			Platform.StructPackingSize = 0;
			var m = new TElPKCS11Module();
			m.Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, DLLName, AppType.MultiThreaded);
			foreach (ISlot slot in m.Library.GetSlotList(SlotsType.WithOrWithoutTokenPresent))
			{
				ISlotInfo info = slot.GetSlotInfo();
				m.Slots.Add(new TElPKCS11SlotInfo { Slot = slot, SlotDescription = info.SlotDescription.Trim(), TokenPresent = info.SlotFlags.TokenPresent });
			}
			module = m;
		}

		public TElPKCS11SessionInfo OpenSession(int slotIndex, bool readOnly)
		{
			if (module == null || slotIndex < 0 || slotIndex >= module.SlotCount)
				throw new EElPKCS11Error("Invalid slot", (int)CKR.CKR_SLOT_ID_INVALID);
			try
			{
				session = module.get_Slot(slotIndex).Slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite);
			}
			catch (Pkcs11Exception e)
			{
				throw EElPKCS11Error.From(e);
			}
			LoadCertificates();
			return new TElPKCS11SessionInfo { Session = session, LoggedIn = LoadCertificates };
		}

		void LoadCertificates()
		{
			certs.Clear();
			var find = new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
			foreach (IObjectHandle h in session.FindAllObjects(find))
			{
				var a = session.GetAttributeValue(h, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
				var cert = new TElX509Certificate(a[0].GetValueAsByteArray());
				byte[] id = a[1].GetValueAsByteArray();
				ISession s = session;
				cert.KeyMaterial.SignDigest = (oid, digest) => Sign(s, id, oid, digest);
				certs.Add(cert);
			}
		}

		// RSA PKCS#1 v1.5 over the DigestInfo of the digest, with the private key of the same CKA_ID.
		static byte[] Sign(ISession s, byte[] id, string oid, byte[] digest)
		{
			var find = new List<IObjectAttribute> {
				factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
				factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id) };
			List<IObjectHandle> keys = s.FindAllObjects(find);
			if (keys.Count == 0)
				throw new EElPKCS11Error("No private key for the certificate", (int)CKR.CKR_KEY_HANDLE_INVALID);
			var info = new Org.BouncyCastle.Asn1.X509.DigestInfo(
				new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(new Org.BouncyCastle.Asn1.DerObjectIdentifier(oid), Org.BouncyCastle.Asn1.DerNull.Instance), digest);
			try
			{
				return s.Sign(factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), keys[0], info.GetDerEncoded());
			}
			catch (Pkcs11Exception e)
			{
				throw EElPKCS11Error.From(e);
			}
		}

		// Logs out, closes the session and unloads the module; safe to call again.
		public void Close()
		{
			certs.Clear();
			if (session != null)
			{
				try { session.Logout(); } catch (Pkcs11Exception) { }
				session.Dispose();
				session = null;
			}
			if (module != null)
			{
				module.Library.Dispose();
				module = null;
			}
		}

		public void Dispose() { Close(); }
	}
}
