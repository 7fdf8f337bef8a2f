/*
 * Integration tests for SignerPdf's XML and PDF signing, using the token set up by TokenFixture.
 * TsaFixture extends that fixture: it starts a timestamp server process under mono on a free
 * loopback port, then reads the server's URL and certificate. XmlSigningTests gives each test a
 * temporary directory holding a sample input XML. Each test signs with the token PIN and checks
 * the output with xmlsec1, SignedXml, BouncyCastle timestamp validation and iTextSharp. The
 * failure cases check the result code and that no output file is left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using Document.Signer.API.PDF;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Document.Signer.API.Tests
{
	/// <summary>The token of TokenFixture and the timestamp server stand-in (stubs/TimestampServer) on a free port.</summary>
	public class TsaFixture : TokenFixture, IDisposable
	{
		/// <summary>
		/// Taken from the first line the server writes to standard output.
		/// </summary>
		public readonly string TsaUrl;
		public readonly Org.BouncyCastle.X509.X509Certificate TsaCert;
		private readonly Process _tsa;

		public TsaFixture()
		{
			string certFile = Path.Combine(Dir, "tsa.der");
			// The server gets the port and the path of the file where its DER certificate ends up.
			_tsa = Process.Start(new ProcessStartInfo("mono", Path.Combine(Root, "stubs/TimestampServer/bin/Release/net48/TimestampServer.exe") + " " + FreePort() + " " + certFile)
				{ UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the server prints its first line, so the certificate file is read only
			// after that. Any text before the first "http" is dropped from the URL.
			string line = _tsa.StandardOutput.ReadLine();
			TsaUrl = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
			TsaCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(certFile));
		}

		public static int FreePort()
		{
			// Port 0 lets the OS pick an unused port; the listener is stopped at once so the
			// caller can bind it.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Because TsaFixture lists IDisposable again, this method hides TokenFixture.Dispose for
		/// interface calls. The server is killed and awaited before the base fixture is disposed.
		/// </summary>
		public new void Dispose()
		{
			_tsa.Kill();
			_tsa.WaitForExit();
			base.Dispose();
		}
	}

	public class XmlSigningTests : IClassFixture<TsaFixture>, IDisposable
	{
		private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
		private readonly TsaFixture _t;
		private readonly string _dir;

		public XmlSigningTests(TsaFixture t)
		{
			_t = t;
			// xUnit makes a new instance for each test, so each test gets its own directory, and
			// Dispose deletes it.
			_dir = Path.Combine(Path.GetTempPath(), "xmlsign-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(_dir);
			// A default and a prefixed namespace, non-ASCII text, an escaped ampersand and a
			// comment all pass through canonicalization and signing.
			File.WriteAllText(In, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<invoice xmlns=\"urn:test\" xmlns:p=\"urn:p\">\n  <p:item n=\"1\">Šifra &amp; ime</p:item>\n  <!-- note -->\n</invoice>\n");
		}

		private string In => Path.Combine(_dir, "in.xml");
		private string Out => Path.Combine(_dir, "out.xml");

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		private SignerPdf Signer(string tsaUrl = null)
		{
			// Without a tsaUrl, TimeStampUrl stays null.
			return new SignerPdf(TokenFixture.Library, TokenFixture.Reader, null) { TimeStampUrl = tsaUrl };
		}

		private static XmlNamespaceManager Ns(XmlDocument doc)
		{
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
			ns.AddNamespace("xades", XadesNs);
			return ns;
		}

		private static XmlDocument Load(string path)
		{
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.Load(path);
			return doc;
		}

		[Fact]
		public void SignXml_EnvelopedXAdES_VerifiedByXmlsec1AndSignedXml()
		{
			// a relative output path: the certificate file goes next to it
			string cwd = Environment.CurrentDirectory;
			// With the working directory set, "out.xml" resolves inside _dir. The finally block
			// restores it even if SignXml throws.
			Environment.CurrentDirectory = _dir;
			try
			{
				Assert.Equal(ResultCode.Ok, Signer().SignXml(In, "out.xml", _t.Pin));
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}

			// Trusts the token's CA and registers the Id attribute of xades:SignedProperties so
			// xmlsec1 can resolve the reference to it. A nonzero exit fails the test with stderr
			// as the message.
			var xmlsec = Process.Start(new ProcessStartInfo("xmlsec1", "--verify --enabled-key-data x509 --trusted-pem "
				+ Path.Combine(_t.Dir, "ca.crt") + " --id-attr:Id " + XadesNs + ":SignedProperties " + Out)
				{ UseShellExecute = false, RedirectStandardError = true });
			string err = xmlsec.StandardError.ReadToEnd();
			xmlsec.WaitForExit();
			Assert.True(xmlsec.ExitCode == 0, err);

			XmlDocument doc = Load(Out);
			var signed = new SignedXml(doc);
			signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			Assert.True(signed.CheckSignature());
			// Two references: one for the document and one for the SignedProperties.
			Assert.Equal(2, signed.SignedInfo.References.Count);

			// the signing certificate reference names the token's certificate, stored next to the output
			byte[] cert = File.ReadAllBytes(Path.Combine(_t.Dir, "cert.der"));
			XmlNamespaceManager ns = Ns(doc);
			var certRef = (XmlElement)doc.SelectSingleNode("//xades:SignedProperties//xades:SigningCertificate/xades:Cert", ns);
			// CertDigest must be the base64 SHA-1 of the token's DER certificate.
			Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(cert)), certRef.SelectSingleNode("xades:CertDigest/ds:DigestValue", ns).InnerText);
			// The Cert URI is a file name relative to the output's directory; that file must hold
			// the same bytes.
			Assert.Equal(cert, File.ReadAllBytes(Path.Combine(_dir, certRef.GetAttribute("URI"))));
			Assert.NotNull(doc.SelectSingleNode("//xades:SignedSignatureProperties/xades:SigningTime", ns));
			Assert.NotNull(doc.SelectSingleNode("//xades:SignaturePolicyIdentifier", ns));
		}

		[Fact]
		public void SignXml_InputNotXml_GivesLoadFileError()
		{
			File.WriteAllText(In, "not xml");
			Assert.Equal(ResultCode.Xml_LoadFile_Exception, Signer().SignXml(In, Out, _t.Pin));
			Assert.False(File.Exists(Out));
		}

		[Fact]
		public void Sign_WithTimeStampUrl_PdfAndXmlCarryTokensOfTheServer()
		{
			SignerPdf signer = Signer(_t.TsaUrl);

			Assert.Equal(ResultCode.Ok, signer.SignXml(In, Out, _t.Pin));
			XmlDocument doc = Load(Out);
			XmlNamespaceManager ns = Ns(doc);
			var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(
				doc.SelectSingleNode("//xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", ns).InnerText)));
			// Throws unless the token was signed by the server's certificate.
			token.Validate(_t.TsaCert);
			// ds:SignatureValue canonicalized in its place: with the namespaces declared around it
			var sv = (XmlElement)doc.SelectSingleNode("//ds:SignatureValue", ns);
			var signatureValue = new XmlDocument { PreserveWhitespace = true };
			XmlElement copy = (XmlElement)signatureValue.AppendChild(signatureValue.ImportNode(sv, true));
			// Ancestors are walked from nearest outward, and HasAttribute skips prefixes already
			// set. The nearest in-scope declaration therefore wins, as it would where the element
			// actually sits in the document.
			for (XmlNode n = sv.ParentNode; n is XmlElement; n = n.ParentNode)
				foreach (XmlAttribute a in n.Attributes)
					if (a.NamespaceURI == "http://www.w3.org/2000/xmlns/" && !copy.HasAttribute(a.Name))
						copy.SetAttribute(a.Name, a.Value);
			// The copy is canonicalized with inclusive C14N without comments. Its hash equals the
			// message imprint only if the timestamp covers SignatureValue.
			var c14n = new XmlDsigC14NTransform();
			c14n.LoadInput(signatureValue);
			Assert.Equal(Hash(token, ((MemoryStream)c14n.GetOutput()).ToArray()), token.TimeStampInfo.GetMessageImprintDigest());

			string pdf = Path.Combine(_dir, "in.pdf"), signedPdf = Path.Combine(_dir, "out.pdf");
			MakePdf(pdf);
			Assert.Equal(ResultCode.Ok, signer.Sign(pdf, signedPdf, _t.Pin, true, true));
			var reader = new iTextSharp.text.pdf.PdfReader(signedPdf);
			var fields = reader.AcroFields;
			// GetOriginalBytes returns /Contents as stored, including its trailing padding.
			byte[] contents = fields.GetSignatureDictionary(fields.GetSignatureNames()[0]).GetAsString(iTextSharp.text.pdf.PdfName.Contents).GetOriginalBytes();
			var cms = new CmsSignedData(ContentInfo(contents));
			SignerInformation si = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
			// The signature timestamp sits in an unsigned attribute, and its value is the token's
			// CMS structure.
			var attr = si.UnsignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
			token = new TimeStampToken(new CmsSignedData(attr.AttrValues[0].GetEncoded()));
			token.Validate(_t.TsaCert);
			// For the PDF, the imprint must be the hash of the signer's signature value.
			Assert.Equal(Hash(token, si.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
		}

		[Fact]
		public void Sign_TimeStampServerNotAnswering_BothFail()
		{
			// FreePort returns a port nobody listens on, so the connection to the timestamp server
			// fails.
			SignerPdf signer = Signer("http://127.0.0.1:" + TsaFixture.FreePort() + "/");
			Assert.Equal(ResultCode.Signing_Failed, signer.SignXml(In, Out, _t.Pin));
			// A failed timestamp must leave no output file.
			Assert.False(File.Exists(Out));

			string pdf = Path.Combine(_dir, "in.pdf"), signedPdf = Path.Combine(_dir, "out.pdf");
			MakePdf(pdf);
			Assert.Equal(ResultCode.Signing_Failed, signer.Sign(pdf, signedPdf, _t.Pin, true, true));
			Assert.False(File.Exists(signedPdf));
		}

		[Fact]
		public void LogWindow_ShowsTheValidatedSigningCertificate()
		{
			// a window made on another test's thread is not reused
			CertificateValidatorLogForm.FinalizeInstance();
			CertificateValidatorLogForm log = CertificateValidatorLogForm.Instance;
			log.ClearLog();
			log.Show();
			try
			{
				Assert.Equal(ResultCode.Ok, Signer().SignXml(In, Out, _t.Pin));
				// Pending window messages are handled first, so the log text is up to date before
				// it is read.
				Application.DoEvents();
				string text = log.Controls[0].Text;
				Assert.Contains("Starting certificate validation", text);
				Assert.Contains("Subject: CN=Test Signer", text);
				Assert.Contains("Certificate validation completed", text);
			}
			finally
			{
				log.Close();
				CertificateValidatorLogForm.FinalizeInstance();
			}
		}

		private static byte[] Hash(TimeStampToken token, byte[] data)
		{
			// The digest algorithm comes from the token's own OID, so the check works whatever
			// hash the server used.
			return Org.BouncyCastle.Security.DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, data);
		}

		// The CMS in /Contents is followed by zero padding: read one DER object.
		private static byte[] ContentInfo(byte[] contents)
		{
			// ReadObject stops after one DER object, and GetEncoded re-encodes just that object
			// for CmsSignedData.
			using (var s = new Asn1InputStream(contents))
				return s.ReadObject().GetEncoded();
		}

		private static void MakePdf(string path)
		{
			using (var fs = new FileStream(path, FileMode.Create))
			{
				// Builds a one-page PDF with a single paragraph; the document is closed before the
				// stream is disposed.
				var document = new iTextSharp.text.Document();
				iTextSharp.text.pdf.PdfWriter.GetInstance(document, fs);
				document.Open();
				document.Add(new iTextSharp.text.Paragraph("Test"));
				document.Close();
			}
		}
	}
}
