/*
 * Tests XMLDSig signing and verification with a signer certificate issued by the CA of the shared
 * TrustedCA fixture. Each test signs a small document, turns the result into XML text and reloads
 * it with whitespace kept. It then checks Verify with and without an expected signer, after
 * tampering, and with zero or two Signature elements.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    [Collection("TrustedCA")]
    public class XmlDsigTests
    {
        /// <summary>
        /// Shared across the TrustedCA collection, so every test in it uses the same CA and keys
        /// for Signer().
        /// </summary>
        readonly TrustedCAFixture _ca;

        public XmlDsigTests(TrustedCAFixture ca)
        {
            _ca = ca;
        }

        // Verify also checks the signer's chain, so the signer is issued by a trusted CA.
        X509Certificate2 Signer()
        {
            return TestCertificates.WithKey(_ca.Leaf(_ca.Plain, _ca.PlainKey), _ca.LeafKey);
        }

        static XmlDocument Load(string xml)
        {
            // PreserveWhitespace keeps the whitespace that the signature digests cover. If it were
            // normalized on reload, the digests could change and Verify would fail on an untouched
            // document.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        // Job 11: an enveloped signature verifies; a changed document does not.
        [Fact]
        public void Sign_ThenVerify_TamperedFails()
        {
            X509Certificate2 cert = Signer();
            XmlDocument signed = new XMLDSig(Load("<invoice><amount>100</amount></invoice>"), cert).Sign();
            // Every verification parses this text afresh, and tampering is a plain string edit of
            // it.
            string xml = signed.OuterXml;

            Assert.Single(signed.GetElementsByTagName("Signature"));
            // With a null certificate, Verify checks the signature without naming an expected
            // signer.
            Assert.True(new XMLDSig(Load(xml), null).Verify());
            // Changing 100 to 900 alters signed content, so the reference digest no longer
            // matches.
            Assert.False(new XMLDSig(Load(xml.Replace("<amount>100<", "<amount>900<")), null).Verify());

            // Given the expected signer, another trusted signer's signature does not verify.
            Assert.True(new XMLDSig(Load(xml), cert).Verify());
            // This certificate is made with the same CA key as the signer's, so only its mismatch
            // with the actual signer can make the next Verify fail.
            var other = TestCertificates.Make("O=Test, CN=Other Signer", TestCertificates.PlainCA, new RSACryptoServiceProvider(1024), _ca.PlainKey, false, -1, 10);
            Assert.False(new XMLDSig(Load(xml), other).Verify());
        }

        // Verify needs exactly one signature element.
        [Fact]
        public void Verify_NoneOrTwoSignatures_Throws()
        {
            var none = Assert.Throws<CryptographicException>(() => new XMLDSig(Load("<a/>"), null).Verify());
            Assert.Equal("The document holds no signature.", none.Message);

            X509Certificate2 cert = Signer();
            // Signing the already signed document adds a second Signature element, which gives the
            // two-signature case.
            XmlDocument twice = new XMLDSig(new XMLDSig(Load("<a/>"), cert).Sign(), cert).Sign();
            var two = Assert.Throws<CryptographicException>(() => new XMLDSig(twice, null).Verify());
            Assert.Equal("The document holds 2 signatures; exactly one is expected.", two.Message);
        }
    }
}
