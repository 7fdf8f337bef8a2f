/*
 * Runs PKCS11Manager, Util and the PKCS#11 library wrapper against a SoftHSM2 token made by
 * token.sh. The token is reached through the module named by Library, while the PcscFixture the
 * fixture owns keeps a card with Atr in the first virtual reader. The fixture builds the token,
 * reads its PIN, PUK, serial and label from token.env, points SOFTHSM2_CONF at it and reloads the
 * module; tests open sessions through OpenManager. Tests that change the PIN or PUK, or spend PIN
 * tries, put them back in finally or at their end, so the shared token keeps its secrets and three
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
	/// <summary>A SoftHSM2 token made by stubs/token.sh in a temp folder, reached through the card module stand-in,
	/// with its card in the reader of Pcsc.</summary>
	public class TokenFixture : IDisposable
	{
		/// <summary>
		/// The same reader as PcscFixture.Reader, the one that holds the card.
		/// </summary>
		public const string Reader = "Virtual PCD 00 00";
		public const string Library = "eBankSCPKCS11.dll";
		/// <summary>ATR.xml gives this ATR to NSTJavaSmartCard, whose library is Library.</summary>
		public static readonly byte[] Atr = {
			0x3B, 0xF8, 0x13, 0x00, 0x00, 0x81, 0x31, 0xFE, 0x45, 0x4E, 0x53, 0x54, 0x4A, 0x41, 0x56, 0x41, 0x31, 0x84 };
		/// <summary>
		/// Dir holds the token, token.env and the files cert.der, cert.pem and ca.crt; Root is
		/// found as in PcscFixture.
		/// </summary>
		public readonly string Dir, Root;
		/// <summary>
		/// Field initializers run before the constructor body, so the daemon with this card is up
		/// before the token is made.
		/// </summary>
		public readonly PcscFixture Pcsc = new PcscFixture(SCUtil.FromByteArray(Atr));
		/// <summary>
		/// Holds the key/value pairs read from token.env.
		/// </summary>
		public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

		public TokenFixture()
		{
			Root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(Root, "stubs", "token.sh")))
				Root = Path.GetDirectoryName(Root.TrimEnd('/'));
			Dir = Path.Combine(Path.GetTempPath(), "token-" + Guid.NewGuid().ToString("N"));
			// "dp" labels the keys of a Caper-formatted card; the card's CryptoAPI container is that of the RS ID card's CSP
			Environment.SetEnvironmentVariable("CRYPTOAPI_KEYS", Path.Combine(Dir, "capi"));
			// env hands both settings to the script alone; the quotes keep a CSP name with spaces
			// in one argument.
			Run("env", "KEY_LABEL=dp \"CRYPTOAPI_CSP=" + new RSIdSmartCard().CSP + "\" bash stubs/token.sh " + Dir);
			// Each line is split at its first '=', so values may contain '=': "A=b=c" gives key A
			// and value b=c.
			foreach (string line in File.ReadAllLines(Path.Combine(Dir, "token.env")))
				Env[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
			// Set in this process so that the module loaded here reads this token's configuration.
			Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Env["SOFTHSM2_CONF"]);
			// a module initialised earlier in this process read another token folder: finalise, initialise again
			PKCS11Template.FreeResources();
			// Setting the library on a throwaway manager loads the module again, now under
			// SOFTHSM2_CONF.
			new PKCS11Manager().SmartCardLibrary = Library;
		}

		public string Pin => Env["TOKEN_PIN"];
		public string Puk => Env["TOKEN_PUK"];

		/// <summary>
		/// Like PcscFixture.Script, but runs any program from Root and throws with its stderr on a
		/// nonzero exit.
		/// </summary>
		public void Run(string file, string args)
		{
			var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardError = true };
			using (Process p = Process.Start(psi))
			{
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0) throw new Exception(file + " " + args + ": " + err);
			}
		}

		/// <summary>
		/// The caller gets a manager with a session open on the card's reader but not logged in.
		/// </summary>
		public PKCS11Manager OpenManager()
		{
			var manager = new PKCS11Manager();
			manager.SmartCardLibrary = Library;
			manager.OpenSession(Reader);
			return manager;
		}

		public void Dispose()
		{
			// the next user of SoftHSM2 in this process initialises it with its own token folder
			PKCS11Template.FreeResources();
			// The module is freed before its card's daemon stops.
			Pcsc.Dispose();
			Directory.Delete(Dir, true);
		}
	}

	public class Pkcs11Tests : IClassFixture<TokenFixture>
	{
		private readonly TokenFixture _t;

		public Pkcs11Tests(TokenFixture t)
		{
			_t = t;
		}

		[Fact]
		public void Login_RightPinSucceeds_WrongPinThrowsAndLowersRetries()
		{
			PKCS11Manager manager = _t.OpenManager();
			// A fresh token allows 3 PIN tries.
			Assert.Equal(3, manager.PinRetries);
			Assert.True(manager.Login(_t.Pin));

			// A wrong PIN throws. PinRetries is only read again by LoadTokenInfo, so it is
			// refreshed explicitly: 3 becomes 2.
			Assert.Throws<Exception>(() => manager.Login("000000"));
			manager.LoadTokenInfo(TokenFixture.Reader);
			Assert.Equal(2, manager.PinRetries);

			Assert.True(manager.Login(_t.Pin));
			manager.LoadTokenInfo(TokenFixture.Reader);
			// A correct login resets the counter to 3.
			Assert.Equal(3, manager.PinRetries);
			manager.CloseSession();
			Assert.False(manager.SessionOpen);
		}

		[Fact]
		public void LoadTokenInfo_ReadsTheTokensSerialLabelAndPinLimits()
		{
			var manager = new PKCS11Manager();
			manager.SmartCardLibrary = TokenFixture.Library;
			// With true, only readers holding a token are listed.
			Assert.Equal(new List<string> { TokenFixture.Reader }, manager.EnumCardReaders(true));

			// LoadTokenInfo works without an open session.
			manager.LoadTokenInfo(TokenFixture.Reader);
			Assert.Equal(_t.Env["TOKEN_SERIAL"], manager.SerialNumber);
			Assert.Equal(_t.Env["TOKEN_LABEL"], manager.Label);
			Assert.Equal("SoftHSM project", manager.Manufacturer);
			// These are the PIN length limits the token reports.
			Assert.Equal(4, manager.MinimalPinLength);
			Assert.Equal(255, manager.MaximalPinLength);

			// Clear wipes the token info along with the library choice, so the library is set
			// again.
			manager.Clear();
			Assert.Null(manager.SerialNumber);
			manager.SmartCardLibrary = TokenFixture.Library;
			// With no reader name given, the session opens on the reader holding the token and
			// fills in its info.
			manager.OpenSession();
			Assert.True(manager.SessionOpen);
			Assert.Equal(_t.Env["TOKEN_SERIAL"], manager.SerialNumber);
			manager.CloseSession();
		}

		[Fact]
		public void ChangePin_NewPinLogsIn_OldPinNoLonger()
		{
			PKCS11Manager manager = _t.OpenManager();
			// ChangePin takes the old PIN itself; no Login comes before it.
			manager.ChangePin(_t.Pin, "654321");
			try
			{
				Assert.True(manager.Login("654321"));
				Assert.Throws<Exception>(() => manager.Login(_t.Pin));
			}
			finally
			{
				// Restored in finally so the other tests keep their PIN.
				manager.ChangePin("654321", _t.Pin);
			}
			Assert.True(manager.Login(_t.Pin));
		}

		[Fact]
		public void ChangePuk_NewPukUnblocks_OldPukNoLonger()
		{
			PKCS11Manager manager = _t.OpenManager();
			manager.ChangePuk(_t.Puk, "87654321");
			try
			{
				// The old PUK is refused once it is changed.
				Assert.Throws<Exception>(() => manager.UnblockCard(_t.Puk, _t.Pin));
				manager.UnblockCard("87654321", _t.Pin);
			}
			finally
			{
				manager.ChangePuk("87654321", _t.Puk);
			}
			Assert.True(manager.Login(_t.Pin));
		}

		[Fact]
		public void UnblockCard_WithPuk_SetsNewPin()
		{
			PKCS11Manager manager = _t.OpenManager();
			// This spends one PIN try, which the unblock below resets.
			Assert.Throws<Exception>(() => manager.Login("000000"));
			// UnblockCard logs in with the PUK and sets the given PIN.
			manager.UnblockCard(_t.Puk, "112233");
			try
			{
				Assert.True(manager.Login("112233"));
				Assert.Throws<Exception>(() => manager.Login(_t.Pin));
			}
			finally
			{
				manager.UnblockCard(_t.Puk, _t.Pin);
			}
			Assert.True(manager.Login(_t.Pin));
		}

		[Fact]
		public void PinCalls_NeedSessionAndFourCharacters_ReaderMustExist()
		{
			var manager = new PKCS11Manager();
			// Enumeration without a library throws.
			Assert.Throws<Exception>(() => manager.EnumCardReaders(false));
			manager.SmartCardLibrary = TokenFixture.Library;
			// Login without an open session throws.
			Assert.Throws<Exception>(() => manager.Login(_t.Pin));
			// An unknown reader throws and leaves no session open.
			Assert.Throws<Exception>(() => manager.OpenSession("No Such Reader 01"));
			Assert.False(manager.SessionOpen);
			_t.Pcsc.CardOut();
			try
			{
				// With the card out, no reader holds a token.
				Assert.Empty(manager.EnumCardReaders(true));
			}
			finally
			{
				_t.Pcsc.CardIn();
			}

			manager.OpenSession(TokenFixture.Reader);
			// Three characters are under the minimum of 4 and are refused, both at login and as a
			// new PIN.
			Assert.Throws<Exception>(() => manager.Login("123"));
			Assert.Throws<Exception>(() => manager.ChangePin(_t.Pin, "123"));
			Assert.True(manager.Login(_t.Pin));
		}

		[Fact]
		public void ListCertificates_ReturnsTheIssuedCertificate_CaperFormattedFindsTheDpKey()
		{
			// The ATR bytes choose the card type and, through it, the module to read certificates
			// with.
			X509Certificate2Collection certificates = Util.ListCertificates(TokenFixture.Reader, TokenFixture.Atr);
			// Assert.Single checks that there is exactly one certificate; its DER bytes match the
			// file the script wrote.
			Assert.Equal(File.ReadAllBytes(Path.Combine(_t.Dir, "cert.der")), Assert.Single(certificates.Cast<X509Certificate2>()).RawData);
			// True because the fixture made the key with KEY_LABEL=dp.
			Assert.True(Util.CaperFormatted(TokenFixture.Reader, TokenFixture.Atr));
			// listing closed its read-only session, so the PUK (SO) login works
			_t.OpenManager().UnblockCard(_t.Puk, _t.Pin);

			// an unknown card is the viewer's UnknownATR error
			var e = Assert.Throws<SmartCardException>(() => Util.ListCertificates(TokenFixture.Reader, new byte[] { 0x3B, 0x00 }));
			// An ATR of no known card type raises SmartCardException with the UnknownATR code.
			Assert.Equal(SCErrors.UnknownATR, e.ErrorCode);
		}

		// C_Sign of the library's wrapper takes the whole data and gives back the whole signature.
		[Fact]
		public void CSign_SignsTheWholeDataWithTheTokensKey()
		{
			PKCS11Manager manager = _t.OpenManager();
			PKCS11Lib lib = PKCS11Template.GetLibrary(TokenFixture.Library);
			byte[] pin = System.Text.Encoding.ASCII.GetBytes(_t.Pin);
			// User type 1 is CKU_USER, and 0 is CKR_OK.
			Assert.Equal(0, lib.C_Login(manager.Session, 1, pin, (uint)pin.Length));
			uint key = 0, found = 0;
			// The template holds one attribute, so the count is 1.
			Assert.Equal(0, lib.C_FindObjectsInit(manager.Session, new[] { Structures.CreateAttribute(PKCS11Constants.CKA_CLASS, new[] { 3 }) }, 1)); // CKO_PRIVATE_KEY
			// Asks for at most one object; key receives its handle and found the number returned.
			Assert.Equal(0, lib.C_FindObjects(manager.Session, ref key, 1, ref found));
			lib.C_FindObjectsFinal(manager.Session);
			// SHA-256 with PKCS#1 v1.5 padding, so the token hashes the data itself.
			var mechanism = new Structures.CK_MECHANISM { mechanism = PKCS11Constants.CKM_SHA256_RSA_PKCS };
			Assert.Equal(0, lib.C_SignInit(manager.Session, ref mechanism, key));

			// 512 bytes leaves room for keys up to 4096 bits; C_Sign writes the actual size into
			// length.
			byte[] data = System.Text.Encoding.ASCII.GetBytes("data signed by the token's key"), signature = new byte[512];
			uint length = (uint)signature.Length;
			Assert.Equal(0, lib.C_Sign(manager.Session, data, (uint)data.Length, signature, ref length));
			var rsa = (System.Security.Cryptography.RSACryptoServiceProvider)new X509Certificate2(Path.Combine(_t.Dir, "cert.der")).PublicKey.Key;
			// Only the first length bytes hold the signature; the SHA256 name matches the
			// mechanism.
			Assert.True(rsa.VerifyData(data, "SHA256", signature.Take((int)length).ToArray()));
			lib.C_Logout(manager.Session);
			manager.CloseSession();
		}

		// A library path keeps its backslashes, here those of a folder named "a\b".
		[Fact]
		public void GetLibrary_PathWithBackslashes_LoadsThatFile()
		{
			// Path.Combine leaves the backslash alone, so this names one folder called a\b.
			string dir = Path.Combine(_t.Dir, @"a\b");
			// made and removed outside Mono, whose file calls read the backslash as a separator (MONO_IOMAP)
			_t.Run("bash", "-c 'mkdir \"$1\" && cp stubs/lib/" + TokenFixture.Library + " \"$1\"' - '" + dir + "'");
			// A non-null library shows the module loaded from that exact path.
			Assert.NotNull(PKCS11Template.GetLibrary(Path.Combine(dir, TokenFixture.Library)));
			_t.Run("rm", "-r '" + dir + "'");
		}

		[Fact]
		public void GetLoginInfos_GivesTheTokensCertificateForTheReaderHoldingTheCard()
		{
			var viewer = new SmartCardViewer();
			try
			{
				// Set once the viewer reports CardIn for the token's reader.
				var cardIn = new ManualResetEventSlim();
				viewer.ReadersStateChange += states =>
				{
					if (states.TryGetValue(TokenFixture.Reader, out ESmartCardReaderState state) && state == ESmartCardReaderState.CardIn)
						cardIn.Set();
				};
				viewer.Start();
				// Waits up to 15 seconds for the viewer's first report.
				Assert.True(cardIn.Wait(15000));
				// a tick under way restarts the timer after Stop; the second Stop ends the watching
				viewer.Stop();
				Thread.Sleep(500);
				viewer.Stop();

				// Exactly one login info, for the one reader holding a card.
				LoginInfo info = Assert.Single(viewer.GetLoginInfos());
				Assert.Equal(TokenFixture.Reader, info.Reader);
				Assert.IsType<NSTJavaSmartCard>(info.CardType);
				Assert.Equal(TokenFixture.Library, info.SmartCardLibrary);
				Assert.Equal(File.ReadAllBytes(Path.Combine(_t.Dir, "cert.der")), info.Certificate.RawData);
				Assert.Equal(_t.Env["TOKEN_SERIAL"], info.SerialNumber);
				// 3 holds because every test that spends PIN tries resets them.
				Assert.Equal(3, info.PinRetries);
			}
			finally
			{
				// A further Stop here also covers failures before the explicit ones.
				viewer.Stop();
			}
		}
	}
}
