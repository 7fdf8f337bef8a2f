// Stand-in for the RFC 3161 timestamp server (TSA) that SignerManager.TimeStampUrl points at.
// Usage: TimestampServer.exe PORT CERTFILE
// Serves http://127.0.0.1:PORT/ and writes its TSA certificate (DER) to CERTFILE once it listens.
// The TSA key and its self-issued leaf certificate (critical EKU timeStamping) are made at start;
// BouncyCastle's TimeStampTokenGenerator/TimeStampResponseGenerator do the work.
using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

static class Program
{
	static void Main(string[] args)
	{
		int port = int.Parse(args[0]);
		var kpg = new RsaKeyPairGenerator();
		kpg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
		AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();

		var name = new X509Name("CN=Test TSA,O=Document.Signer.API tests");
		var cg = new X509V3CertificateGenerator();
		cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
		cg.SetIssuerDN(name);
		cg.SetSubjectDN(name);
		cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
		cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
		cg.SetPublicKey(kp.Public);
		cg.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
		cg.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
		X509Certificate cert = cg.Generate(new Asn1SignatureFactory("SHA256WithRSA", kp.Private));

		var tokens = new TimeStampTokenGenerator(kp.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
		tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
		var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		File.WriteAllBytes(args[1], cert.GetEncoded());
		Console.WriteLine("TSA listening on http://127.0.0.1:" + port + "/");

		long serial = 1;
		while (true)
		{
			HttpListenerContext ctx = listener.GetContext();
			try
			{
				var body = new MemoryStream();
				ctx.Request.InputStream.CopyTo(body);
				var request = new TimeStampRequest(body.ToArray());
				byte[] reply = responses.Generate(request, BigInteger.ValueOf(serial++), DateTime.UtcNow).GetEncoded();
				ctx.Response.ContentType = "application/timestamp-reply";
				ctx.Response.OutputStream.Write(reply, 0, reply.Length);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				ctx.Response.StatusCode = 400;
			}
			ctx.Response.Close();
		}
	}
}
