/*
 * Signs files with SignerPdf through the token of TokenFixture and checks the results with outside
 * tools: pdfsig for PDF signatures and openssl for detached ones. It also uses the current user's
 * certificate stores for chain checks and registered certificates. Each test instance gets a new
 * temporary folder with a minimal one-page PDF as input, deleted in Dispose. Other tests cover the
 * result codes for failing inputs, a PIN locked by other processes, login and serial number,
 * localized result texts and SignatureConfig's save and load. SignerReadersTests lists readers
 * with only a PcscFixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Document.Signer.API.PDF;
using Xunit;

namespace Document.Signer.API.Tests
{
	/// <summary>SignerPdf over the card module stand-in, the token of TokenFixture and the readers of PcscFixture.</summary>
	public class SigningTests : IClassFixture<TokenFixture>, IDisposable
	{
		private readonly TokenFixture _t;
		/// <summary>
		/// xUnit creates a new instance per test, so every test gets its own folder.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "signing-" + Guid.NewGuid().ToString("N"));

		public SigningTests(TokenFixture t)
		{
			_t = t;
			Directory.CreateDirectory(_dir);
			File.WriteAllBytes(In, MinimalPdf());
		}

		public void Dispose() => Directory.Delete(_dir, true);

		private string In => Path.Combine(_dir, "in.pdf");
		private string Out => Path.Combine(_dir, "out.pdf");

		private static SignerPdf Signer(string library = TokenFixture.Library, string reader = TokenFixture.Reader) =>
			new SignerPdf(library, reader, null);

		/// <summary>A one-page PDF with a correct cross-reference table.</summary>
		private static byte[] MinimalPdf()
		{
			// Objects 1 to 3 are the catalog, the page tree and one 200-point page.
			string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>" };
			var pdf = new StringBuilder("%PDF-1.4\n");
			// One subsection of 4 entries from 0. Each entry is exactly 20 bytes, ending in space
			// and newline; object 0 heads the free list with generation 65535.
			var xref = new StringBuilder("xref\n0 4\n0000000000 65535 f \n");
			for (int i = 0; i < objs.Length; i++)
			{
				// The offset is taken before the object is appended, so it points at "N 0 obj".
				// The first object sits at 9, just after "%PDF-1.4\n"; ASCII makes characters
				// equal bytes.
				xref.AppendFormat("{0:D10} 00000 n \n", pdf.Length);
				pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objs[i]);
			}
			// startxref must give the byte offset of the "xref" keyword.
			int start = pdf.Length;
			// Size 4 counts object 0 as well.
			pdf.Append(xref).AppendFormat("trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n{0}\n%%EOF\n", start);
			return Encoding.ASCII.GetBytes(pdf.ToString());
		}

		private string Tool(string file, string args)
		{
			var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process p = Process.Start(psi))
			{
				// Output and errors are merged and the exit code is ignored; callers search the
				// text.
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void Sign_Pdf_PdfsigReportsTheTokensSignatureValid()
		{
			SignerPdf signer = Signer();
			// The first flag asks for a PDF signature; the last, here true, is the one that fails
			// the chain check when false.
			Assert.Equal(ResultCode.Ok, signer.Sign(In, Out, _t.Pin, true, true));

			string report = Tool("pdfsig", Out);
			Assert.Contains("Signature is Valid.", report);
			Assert.Contains("CN=Test Signer", report);
			// Signing fills CurrentCertificate from the token.
			Assert.Contains("Test Signer", signer.CurrentCertificate.Subject);
		}

		[Fact]
		public void Sign_Pdf_ChainChecked_OkOnlyWhenTheTestCaIsTrusted()
		{
			// With the last argument false the chain is checked; the test CA is not yet trusted,
			// so signing fails and no output is written.
			Assert.Equal(ResultCode.Signing_ChainFailed, Signer().Sign(In, Out, _t.Pin, true, false));
			Assert.False(File.Exists(Out));

			var ca = new X509Certificate2(Path.Combine(_t.Dir, "ca.crt"));
			var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			// The CA goes into the current user's Root store and is removed in finally.
			store.Add(ca);
			try
			{
				Assert.Equal(ResultCode.Ok, Signer().Sign(In, Out, _t.Pin, true, false));
			}
			finally
			{
				store.Remove(ca);
				store.Close();
			}
		}

		[Fact]
		public void Sign_AnyFile_OpensslVerifiesTheDetachedSignature()
		{
			string sig = Path.Combine(_dir, "in.sig"), pub = Path.Combine(_dir, "pub.pem");
			// A false PDF flag makes the output a detached signature over the file's bytes.
			Assert.Equal(ResultCode.Ok, Signer().Sign(In, sig, _t.Pin, false, true));

			// Extracts the certificate's public key to PEM for openssl.
			Tool("openssl", "x509 -in " + Path.Combine(_t.Dir, "cert.pem") + " -pubkey -noout -out " + pub);
			// dgst verifies a raw SHA-256 signature over the input file, so the output holds that
			// signature alone.
			Assert.Contains("Verified OK", Tool("openssl", "dgst -sha256 -verify " + pub + " -signature " + sig + " " + In));
		}

		[Fact]
		public void Sign_RsIdCard_SignsWithTheCertificateRegisteredInMy()
		{
			var cert = new X509Certificate2(Path.Combine(_t.Dir, "cert.der"));
			// Puts the token's certificate in the user's MY store through the card type's CSP,
			// with the PIN.
			new CSPManager().RegisterCertificate(new RSIdSmartCard().CSP, _t.Pin);
			var my = new X509Store("MY", StoreLocation.CurrentUser);
			my.Open(OpenFlags.ReadWrite);
			try
			{
				Assert.Contains(cert, my.Certificates.Cast<X509Certificate2>());
				string library = new RSIdSmartCard().SmartCardLibrary;
				// With the certificate set and a wrong PIN, the result is Signing_Failed, not
				// Login_Exception as on the default path.
				Assert.Equal(ResultCode.Signing_Failed, new SignerPdf(library, TokenFixture.Reader, null) { CurrentCertificate = cert }.Sign(In, Out, "000000", true, true));
				Assert.False(File.Exists(Out));

				Assert.Equal(ResultCode.Ok, new SignerPdf(library, TokenFixture.Reader, null) { CurrentCertificate = cert }.Sign(In, Out, _t.Pin, true, true));
				string report = Tool("pdfsig", Out);
				Assert.Contains("Signature is Valid.", report);
				Assert.Contains("CN=Test Signer", report);
			}
			finally
			{
				my.Remove(cert);
				my.Close();
			}
		}

		[Fact]
		public void Sign_ErrorPaths_GiveTheirResultCodes()
		{
			// Each failing input maps to its own code: wrong PIN, unknown reader, missing module.
			Assert.Equal(ResultCode.Login_Exception, Signer().Sign(In, Out, "000000", true, true));
			Assert.Equal(ResultCode.OpenSession_Exception, Signer(reader: "No Such Reader").Sign(In, Out, _t.Pin, true, true));
			Assert.Equal(ResultCode.OpenStorage_Exception, Signer(library: "noSuchModule.dll").Sign(In, Out, _t.Pin, true, true));
			_t.Pcsc.CardOut();
			try
			{
				// With the card out, opening a session fails.
				Assert.Equal(ResultCode.OpenSession_Exception, Signer().Sign(In, Out, _t.Pin, true, true));
			}
			finally
			{
				_t.Pcsc.CardIn();
			}
			// No failing call left an output file.
			Assert.False(File.Exists(Out));
		}

		[Fact]
		public void Sign_LockedPin_GivesPinLocked_AlsoAfterOtherProcesses()
		{
			// each wrong PIN in a process of its own, as a program run three times
			string signFile = Path.Combine(_t.Root, "examples/SignFile/bin/Release/net48/SignFile.exe");
			// Three wrong tries use up the 3 retries; the counter lives on the token, so it
			// carries across processes.
			for (int i = 0; i < 3; i++)
				Assert.Contains("Login_Exception", Tool("mono", signFile + " " + TokenFixture.Library + " \"" + TokenFixture.Reader + "\" 000000 " + In + " " + Out + " pdf"));
			try
			{
				// Even the right PIN is now refused as locked.
				Assert.Equal(ResultCode.PIN_Locked, Signer().Sign(In, Out, _t.Pin, true, true));
			}
			finally
			{
				// The PUK resets both the PIN and its retries for the later tests.
				_t.OpenManager().UnblockCard(_t.Puk, _t.Pin);
			}
		}

		[Fact]
		public void Login_And_SerialNumber_AnswerFromTheToken()
		{
			SignerPdf signer = Signer();
			// Login answers false on a wrong PIN instead of throwing; the right PIN then succeeds.
			Assert.False(signer.Login("000000"));
			Assert.True(signer.Login(_t.Pin));
			Assert.Equal(_t.Env["TOKEN_SERIAL"], signer.SmartCardSerialNumber);
		}

		[Fact]
		public void ResultDescription_GivesEachCodesText_AfterTheCultureIsSet()
		{
			// The constructor changes the thread's cultures, so both are saved and restored.
			var culture = Thread.CurrentThread.CurrentCulture;
			var uiCulture = Thread.CurrentThread.CurrentUICulture;
			try
			{
				SignerPdf signer = new SignerPdf(TokenFixture.Library, TokenFixture.Reader, "sr-Latn-RS");
				Assert.Equal("sr-Latn-RS", Thread.CurrentThread.CurrentUICulture.Name);
				Assert.Equal("The PIN is locked.", signer.ResultDescription(ResultCode.PIN_Locked));
				Assert.Equal("The certificate chain could not be validated.", signer.ResultDescription(ResultCode.Signing_ChainFailed));
				foreach (ResultCode code in Enum.GetValues(typeof(ResultCode)))
					Assert.Equal(code == ResultCode.Ok || code.ToString().StartsWith("Xml_"), signer.ResultDescription(code) == "");
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = uiCulture;
			}
		}

		[Fact]
		public void SignatureConfig_SavesAndLoadsBack()
		{
			string file = Path.Combine(_dir, "signature.xml");
			var config = new SignatureConfig
			{
				invisible = false,
				timeStampServer = new TimeStampServer { required = true, timeStampServerUrl = "http://127.0.0.1:8080/" },
				appearance = new Appearance { offsetX = 10, autoPosition = false },
			};
			// Save writes the config as a file, and Load reads it back.
			SignatureConfig.Save(file, config);

			SignatureConfig loaded = SignatureConfig.Load(file);
			Assert.False(loaded.invisible);
			Assert.Equal("http://127.0.0.1:8080/", loaded.timeStampServer.timeStampServerUrl);
			Assert.True(loaded.timeStampServer.required);
			Assert.Equal(10, loaded.appearance.offsetX);
			Assert.False(loaded.appearance.autoPosition);
			// A part left unset stays null after the round trip.
			Assert.Null(loaded.textAndTitles);
		}
	}

	/// <summary>SignerPdf.EnumCardReaders against pcscd with the virtual readers, a card in the first.</summary>
	public class SignerReadersTests : IClassFixture<PcscFixture>
	{
		private readonly PcscFixture _p;

		public SignerReadersTests(PcscFixture p)
		{
			_p = p;
		}

		[Fact]
		public void EnumCardReaders_ListsReadersWithCardOrAll_NullWithoutPcscd()
		{
			// The reader given to the constructor does not limit the listing.
			var signer = new SignerPdf(TokenFixture.Library, PcscFixture.Reader, null);
			// True lists only readers with a card; false lists all of them in pcscd's order.
			Assert.Equal(new[] { PcscFixture.Reader }, signer.EnumCardReaders(true));
			Assert.Equal(new[] { PcscFixture.Reader, PcscFixture.EmptyReader }, signer.EnumCardReaders(false));

			_p.Script("stop " + _p.RunDir);
			try
			{
				// Without pcscd the result is null, not an empty list or an exception.
				Assert.Null(signer.EnumCardReaders(false));
			}
			finally
			{
				_p.Script("start " + _p.RunDir + " " + _p.Atr);
			}
		}
	}
}
