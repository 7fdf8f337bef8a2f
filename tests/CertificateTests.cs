/*
 * Builds CA and leaf certificates and CRLs at run time with Mono.Security, then checks
 * CertificateVerifier, CertUtils and CertManager against them. TrustedCAFixture makes two
 * self-signed CAs, a Halcom-named one that the verifier treats as qualified and a plain one, and
 * shares them with every class of the "TrustedCA" collection. Leaf issues certificates on demand,
 * all with LeafKey. The one kept as Revoked is listed in the qualified CA's CRL, so the tests
 * cover valid, expired, revoked, unrooted and unqualified certificates.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Document.Signer.API;
using Mono.Security;
using Mono.Security.X509.Extensions;
using Xunit;

namespace Document.Signer.API.Tests
{
    /// <summary>Certificates made at run time with Mono.Security (Mono has no CertificateRequest).</summary>
    internal static class TestCertificates
    {
        // Names are given in encoding order; .NET shows them reversed ("CN=..., O=..., C=RS").
        public const string QualifiedCA = "C=RS, O=Halcom a.d.Beograd, CN=Halcom BG CA";
        public const string PlainCA = "C=RS, O=Test, CN=Test Plain CA";

        /// <summary>
        /// Signs with issuerKey, so the same name and key for subject and issuer give a self-signed
        /// certificate, as for the fixture's CAs. fromDays and toDays are day offsets from now, so
        /// -10 and -1 give a certificate that expired yesterday. A CA gets basicConstraints CA and
        /// keyCertSign plus cRLSign. Any other certificate gets digitalSignature plus
        /// nonRepudiation and no basicConstraints, which IsCA is checked against below.
        /// </summary>
        public static X509Certificate2 Make(string subject, string issuer, RSA key, RSA issuerKey, bool ca, int fromDays, int toDays)
        {
            var b = new Mono.Security.X509.X509CertificateBuilder(3);
            b.SerialNumber = Guid.NewGuid().ToByteArray();
            // A Guid gives 16 random bytes, and clearing the high bit of the first keeps the DER
            // INTEGER serial positive.
            b.SerialNumber[0] &= 0x7F;
            b.IssuerName = issuer;
            b.SubjectName = subject;
            b.NotBefore = DateTime.UtcNow.AddDays(fromDays);
            b.NotAfter = DateTime.UtcNow.AddDays(toDays);
            b.SubjectPublicKey = key;
            b.Hash = "SHA256";
            if (ca)
            {
                b.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
                b.Extensions.Add(new KeyUsageExtension { KeyUsage = KeyUsages.keyCertSign | KeyUsages.cRLSign });
            }
            else
                b.Extensions.Add(new KeyUsageExtension { KeyUsage = KeyUsages.digitalSignature | KeyUsages.nonRepudiation });
            return new X509Certificate2(b.Sign(issuerKey));
        }

        /// <summary>A current CRL of the CA listing the given certificates (Mono's chain needs one to pass revocation).</summary>
        public static Mono.Security.X509.X509Crl Crl(X509Certificate2 ca, RSACryptoServiceProvider caKey, params X509Certificate2[] revoked)
        {
            // The CRL is built by hand as DER. This AlgorithmIdentifier has NULL parameters and
            // matches the SHA-256 RSA signature made below. It appears twice, inside the signed
            // part and again beside the signature.
            var alg = new ASN1(0x30);
            alg.Add(ASN1Convert.FromOid("1.2.840.113549.1.1.11"));
            alg.Add(new ASN1(0x05));
            var tbs = new ASN1(0x30);
            tbs.Add(new ASN1(0x02, new byte[] { 1 }));
            tbs.Add(alg);
            tbs.Add(new ASN1(ca.SubjectName.RawData));
            // thisUpdate a day back and nextUpdate a week ahead keep the CRL current through a
            // test run.
            tbs.Add(ASN1Convert.FromDateTime(DateTime.UtcNow.AddDays(-1)));
            tbs.Add(ASN1Convert.FromDateTime(DateTime.UtcNow.AddDays(7)));
            // With nothing revoked, as for the plain CA, the revokedCertificates sequence is left
            // out.
            if (revoked.Length > 0)
            {
                ASN1 list = tbs.Add(new ASN1(0x30));
                foreach (X509Certificate2 cert in revoked)
                {
                    ASN1 entry = list.Add(new ASN1(0x30));
                    // X509Certificate2.SerialNumber is big-endian hex with two digits per byte, so
                    // "3A7F" gives {0x3A, 0x7F}.
                    var serial = new byte[cert.SerialNumber.Length / 2];
                    for (int i = 0; i < serial.Length; i++)
                        serial[i] = Convert.ToByte(cert.SerialNumber.Substring(2 * i, 2), 16);
                    entry.Add(new ASN1(0x02, serial));
                    entry.Add(ASN1Convert.FromDateTime(DateTime.UtcNow.AddHours(-1)));
                }
            }
            byte[] signature = caKey.SignData(tbs.GetBytes(), "SHA256");
            // A BIT STRING's content starts with its count of unused bits. The zero byte left at
            // index 0 says there are none, so a 256-byte signature becomes 257 bytes.
            var bits = new byte[signature.Length + 1];
            signature.CopyTo(bits, 1);
            var crl = new ASN1(0x30);
            crl.Add(tbs);
            crl.Add(alg);
            crl.Add(new ASN1(0x03, bits));
            return new Mono.Security.X509.X509Crl(crl.GetBytes());
        }

        /// <summary>The certificate with its private key (through PKCS#12, as Mono cannot attach a key).</summary>
        public static X509Certificate2 WithKey(X509Certificate2 cert, RSA key)
        {
            // The password only carries the key through the PKCS#12 bytes and is given again to
            // X509Certificate2 to read them back.
            var p12 = new Mono.Security.X509.PKCS12 { Password = "t" };
            p12.AddCertificate(new Mono.Security.X509.X509Certificate(cert.RawData));
            p12.AddPkcs8ShroudedKeyBag(key);
            return new X509Certificate2(p12.GetBytes(), "t");
        }
    }

    /// <summary>Two CAs and their CRLs in the user's trusted root store while the tests of the collection run, removed afterwards.</summary>
    public sealed class TrustedCAFixture : IDisposable
    {
        /// <summary>
        /// The CA keys are typed RSACryptoServiceProvider because Crl signs with their SignData.
        /// LeafKey is the key of every leaf, Revoked and the test's orphan included.
        /// </summary>
        public readonly RSACryptoServiceProvider QualifiedKey = new RSACryptoServiceProvider(2048);
        public readonly RSACryptoServiceProvider PlainKey = new RSACryptoServiceProvider(2048);
        public readonly RSA LeafKey = new RSACryptoServiceProvider(2048);
        public readonly X509Certificate2 Qualified, Plain, Revoked;
        readonly Mono.Security.X509.X509Crl[] _crls;

        public TrustedCAFixture()
        {
            Qualified = TestCertificates.Make(TestCertificates.QualifiedCA, TestCertificates.QualifiedCA, QualifiedKey, QualifiedKey, true, -2, 30);
            Plain = TestCertificates.Make(TestCertificates.PlainCA, TestCertificates.PlainCA, PlainKey, PlainKey, true, -2, 30);
            // Revoked has to exist before the CRLs are made, since its serial goes into the
            // qualified CA's CRL on the next line.
            Revoked = Leaf(Qualified, QualifiedKey);
            _crls = new[] { TestCertificates.Crl(Qualified, QualifiedKey, Revoked), TestCertificates.Crl(Plain, PlainKey) };
            // The CA certificates go to the .NET Root store and the CRLs to Mono's TrustedRoot
            // store, and Dispose undoes both.
            Store(s => { s.Add(Qualified); s.Add(Plain); });
            foreach (var crl in _crls)
                Mono.Security.X509.X509StoreManager.CurrentUser.TrustedRoot.Import(crl);
        }

        public X509Certificate2 Leaf(X509Certificate2 ca, RSA caKey, int fromDays = -1, int toDays = 10)
        {
            // The issuer name is picked by whether the CA's name contains "Halcom", and it must
            // equal that CA's subject for the chain to link. A CA of any other name gets PlainCA
            // as issuer.
            return TestCertificates.Make("O=Test, CN=Petar Petrovic", ca.SubjectName.Name.Contains("Halcom") ? TestCertificates.QualifiedCA : TestCertificates.PlainCA,
                LeafKey, caKey, false, fromDays, toDays);
        }

        static void Store(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        public void Dispose()
        {
            Store(s => { s.Remove(Qualified); s.Remove(Plain); });
            foreach (var crl in _crls)
                Mono.Security.X509.X509StoreManager.CurrentUser.TrustedRoot.Remove(crl);
        }
    }

    /// <summary>
    /// xUnit makes one TrustedCAFixture before the first test of any class marked
    /// [Collection("TrustedCA")] and disposes it after the last.
    /// </summary>
    [CollectionDefinition("TrustedCA")]
    public class TrustedCACollection : ICollectionFixture<TrustedCAFixture> { }

    [Collection("TrustedCA")]
    public class CertificateTests
    {
        readonly TrustedCAFixture _ca;

        public CertificateTests(TrustedCAFixture ca)
        {
            _ca = ca;
        }

        // Job 10: a current certificate of a trusted, qualified issuer is valid.
        [Fact]
        public void Verifier_QualifiedIssuer_IsValid()
        {
            var verifier = new CertificateVerifier(_ca.Leaf(_ca.Qualified, _ca.QualifiedKey));

            Assert.True(verifier.ValidByTime);
            Assert.True(verifier.ValidChain, verifier.ChainStatusInformation);
            Assert.True(verifier.IsQualifiedIssuer);
            Assert.True(verifier.Valid);
            // For a valid certificate, ToString is that single line with a trailing newline.
            Assert.Equal("The certificate is valid." + Environment.NewLine, verifier.ToString());
        }

        // The checks stop at the first failure: an expired certificate is not checked further.
        [Fact]
        public void Verifier_Expired_StopsAtTime()
        {
            var verifier = new CertificateVerifier(_ca.Leaf(_ca.Qualified, _ca.QualifiedKey, -10, -1), ERevocationCheckType.rcCached);

            Assert.False(verifier.ValidByTime);
            Assert.False(verifier.ValidChain);
            Assert.False(verifier.IsQualifiedIssuer);
            Assert.False(verifier.Valid);
            // Null shows the chain was never built once the time check failed.
            Assert.Null(verifier.ChainStatusInformation);
        }

        // A revoked certificate or a chain to an unknown root fails with its status described;
        // a trusted but unlisted issuer is not qualified.
        [Fact]
        public void Verifier_BadChain_AndUnlistedIssuer()
        {
            // The qualified CA's CRL lists this certificate, so the chain fails on revocation.
            var revoked = new CertificateVerifier(_ca.Revoked);
            Assert.False(revoked.ValidChain);
            Assert.False(revoked.Valid);
            Assert.Contains("A certificate in the chain has been revoked.", revoked.ChainStatusInformation);

            // This CA never enters any store, so the orphan it signs has no trusted root even
            // though its dates are current.
            var otherKey = new RSACryptoServiceProvider(2048);
            var unknownCA = TestCertificates.Make("C=RS, O=Test, CN=Unknown CA", "C=RS, O=Test, CN=Unknown CA", otherKey, otherKey, true, -2, 30);
            var orphan = TestCertificates.Make("CN=Orphan", "C=RS, O=Test, CN=Unknown CA", _ca.LeafKey, otherKey, false, -1, 10);

            var verifier = new CertificateVerifier(orphan, ERevocationCheckType.rcCached);
            Assert.True(verifier.ValidByTime);
            Assert.False(verifier.ValidChain);
            Assert.False(verifier.Valid);
            Assert.Contains("The chain could not be built up to a root certificate.", verifier.ChainStatusInformation);
            Assert.Contains("Certificate chain: invalid", verifier.ToString());

            // A leaf of the plain CA builds a valid chain, yet Valid stays false because its
            // issuer is not qualified.
            verifier = new CertificateVerifier(_ca.Leaf(_ca.Plain, _ca.PlainKey), ERevocationCheckType.rcCached);
            Assert.True(verifier.ValidChain, verifier.ChainStatusInformation);
            Assert.False(verifier.IsQualifiedIssuer);
            Assert.False(verifier.Valid);
        }

        // Job 9 (managed part): Base64 round trip and the certificate's names, CA flag and chain.
        [Fact]
        public void CertUtils_And_CertManager()
        {
            var leaf = _ca.Leaf(_ca.Plain, _ca.PlainKey);
            var utils = new CertUtils();
            var manager = new CertManager();

            string base64 = utils.CertificateToBase64(leaf);
            Assert.Equal(leaf.Thumbprint, utils.CertificateFromBase64(base64).Thumbprint);
            // An empty string throws ArgumentNullException rather than a format error.
            Assert.Throws<ArgumentNullException>(() => utils.CertificateFromBase64(""));

            Assert.Equal("CN=Petar Petrovic, O=Test", manager.GetSubject(leaf));
            Assert.Equal("CN=Test Plain CA, O=Test, C=RS", manager.GetIssuer(leaf));
            Assert.Equal("Petar Petrovic", manager.GetCommonName(manager.GetSubject(leaf)));
            Assert.Equal(string.Empty, manager.GetCommonName("O=Test, C=RS"));
            // The plain CA carries basicConstraints CA; the leaf has no such extension.
            Assert.True(manager.IsCA(_ca.Plain.RawData));
            Assert.False(manager.IsCA(leaf.RawData));

            // Built without revocation checking, the chain holds the leaf and then the plain CA.
            X509Chain chain = manager.BuildChainNoRev(leaf, EKeyDomain.kdCurrentUser);
            Assert.Equal(2, chain.ChainElements.Count);
            Assert.Equal(_ca.Plain.Thumbprint, chain.ChainElements[1].Certificate.Thumbprint);
        }
    }
}
