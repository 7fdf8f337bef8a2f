/*
 * Exercises CSPManager and the key contexts and ICrypto objects it returns against a smart-card
 * CSP whose containers live in a fresh temp folder named through CRYPTOAPI_KEYS. One
 * CryptoApiFixture per test class sets that variable and creates container A before any test runs.
 * On Dispose it removes the certificates recorded in Added from REQUEST and MY and deletes the
 * folder. Each NewContext call makes a new container with a 1024-bit key and records its REQUEST
 * certificate, so no two tests share a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    /// <summary>
    /// Key containers of these tests in a folder of their own (CRYPTOAPI_KEYS of the CryptoAPI stand-in);
    /// the certificates they put in the user's REQUEST and MY stores are removed afterwards.
    /// </summary>
    public sealed class CryptoApiFixture : IDisposable
    {
        public const string Csp = "Microsoft Base Smart Card Crypto Provider";
        public const string Pin = "1234";
        /// <summary>
        /// A GUID per fixture keeps each run's containers apart.
        /// </summary>
        public readonly string Keys = Path.Combine(Path.GetTempPath(), "capi-" + Guid.NewGuid().ToString("N"));
        public readonly List<X509Certificate2> Added = new List<X509Certificate2>();

        public CryptoApiFixture()
        {
            // This is set before the first CryptAcquireContext, so container A and every test
            // container land in Keys.
            Environment.SetEnvironmentVariable("CRYPTOAPI_KEYS", Keys);
            // A container whose short name comes before the longer generated ones (with a key, as it is the default).
            int prov = 0, key = 0;
            Advapi32.CryptAcquireContext(ref prov, "A", Csp, Enumerations.ProviderType.PROV_RSA_FULL, (uint)Enumerations.AcquireContextFlags.CRYPT_NEWKEYSET);
            // The upper 16 bits of the flags give the key length, so 1024 << 16 asks for 1024
            // bits. None of these return values are checked.
            Advapi32.CryptGenKey(prov, 2, 1024 << 16, ref key);
            Advapi32.CryptDestroyKey(key);
            Advapi32.CryptReleaseContext(prov);
        }

        public void Dispose()
        {
            // REQUEST gets a certificate for each new key, and RegisterCertificate copies one into
            // MY, so both stores are cleaned.
            foreach (var name in new[] { "REQUEST", "MY" })
            {
                var store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                foreach (var c in Added) store.Remove(c);
                store.Close();
            }
            // Deleting the folder removes every container, A included.
            if (Directory.Exists(Keys)) Directory.Delete(Keys, true);
        }
    }

    public class CryptoApiTests : IClassFixture<CryptoApiFixture>
    {
        const string Csp = CryptoApiFixture.Csp, Pin = CryptoApiFixture.Pin;
        readonly CryptoApiFixture fx;
        readonly CSPManager manager = new CSPManager();

        public CryptoApiTests(CryptoApiFixture fx) { this.fx = fx; }

        ICSPKeyContext NewContext(EKeySpec spec)
        {
            // Each call makes a new container under the fixed CSP in the current user's set, with
            // the shared PIN.
            ICSPKeyContext ctx = manager.CreateNewKeyContext(1024, Csp, spec, EKeyDomain.kdCurrentUser, true, false, true, Pin);
            // This call is made only to record the key's REQUEST certificate in fx.Added for
            // cleanup.
            RequestCertificate(ctx.GetCrypto());
            return ctx;
        }

        /// <summary>The self-signed certificate CreateNewKeyContext put in REQUEST for this key (same public key).</summary>
        X509Certificate2 RequestCertificate(ICrypto crypto)
        {
            // The match is the certificate whose public key equals the tail of MyPublicKey's bytes
            // of the same length. SingleOrDefault gives null when none matches and throws if two
            // do.
            byte[] spki = crypto.MyPublicKey.ByteArray;
            var store = new X509Store("REQUEST", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates.Cast<X509Certificate2>().SingleOrDefault(c =>
                spki.Skip(spki.Length - c.GetPublicKey().Length).SequenceEqual(c.GetPublicKey()));
            if (cert != null && !fx.Added.Contains(cert)) fx.Added.Add(cert);
            return cert;
        }

        static ICryptoBlob Blob(byte[] b) => CryptoBlob.CreateObject(b);

        [Fact]
        public void NewKeyContextIsListedAndOpenedAndDestroyed()
        {
            string[] csps = manager.EnumCSPs();
            Assert.Contains(Csp, csps);
            Assert.DoesNotContain("Microsoft Enhanced RSA and AES Cryptographic Provider", csps); // not PROV_RSA_FULL
            Assert.Contains(manager.DefaultCSP(EKeyDomain.kdCurrentUser), csps);

            ICSPKeyContext ctx = NewContext(EKeySpec.ksSignature);
            Assert.StartsWith("PelriDex:{", ctx.KeyContainer);
            Assert.Contains(ctx.KeyContainer, manager.EnumKeyContainers(Csp, EKeyDomain.kdCurrentUser));
            // A sorts before the generated "PelriDex:{" names, so the listing comes back in name
            // order.
            Assert.Equal("A", manager.EnumKeyContainers(Csp, EKeyDomain.kdCurrentUser)[0]);
            X509Certificate2 request = RequestCertificate(ctx.GetCrypto());
            Assert.NotNull(request);
            Assert.Equal("CN=Pending request", request.Subject);

            ICSPKeyContext opened = manager.OpenKeyContext(Csp, ctx.KeyContainer, EKeySpec.ksSignature, EKeyDomain.kdCurrentUser, true);
            opened.SetPIN(Pin);
            Assert.True(opened.GetCrypto().KeyPairPresent);
            // The CSP decides which container is the default, so the test only checks that it has
            // a key pair and is listed. That is why the fixture gave A a key.
            ICSPKeyContext byDefault = manager.OpenDefaultKeyContext(Csp, EKeySpec.ksSignature, EKeyDomain.kdCurrentUser, true);
            Assert.True(byDefault.GetCrypto().KeyPairPresent);
            Assert.Contains(byDefault.KeyContainer, manager.EnumKeyContainers(Csp, EKeyDomain.kdCurrentUser));
            Assert.True(manager.OpenVerifyContext(Csp).IsVerifyContext);
            // A verify context has no container, yet it still yields random bytes: 16 asked, 16
            // given.
            Assert.Equal(16, manager.OpenDefaultVerifyContext().GetCrypto().GenRandom(16).ByteArray.Length);

            // Destroying through the context and destroying through DestroyKeys by name both take
            // the container off the list.
            opened.Destroy();
            Assert.DoesNotContain(ctx.KeyContainer, manager.EnumKeyContainers(Csp, EKeyDomain.kdCurrentUser));
            ICSPKeyContext other = NewContext(EKeySpec.ksSignature);
            manager.DestroyKeys(Csp, other.KeyContainer, EKeyDomain.kdCurrentUser);
            Assert.DoesNotContain(other.KeyContainer, manager.EnumKeyContainers(Csp, EKeyDomain.kdCurrentUser));
        }

        [Fact]
        public void RegisterCertificatePutsTheCardCertificateInMy()
        {
            // ksEncryption makes a key-exchange pair, hence AT_KEYEXCHANGE below.
            ICSPKeyContext ctx = NewContext(EKeySpec.ksEncryption);
            X509Certificate2 cert = RequestCertificate(ctx.GetCrypto());
            // The card holds its certificate on the key (KP_CERTIFICATE).
            int prov = 0, key = 0;
            Assert.True(Advapi32.CryptAcquireContext(ref prov, ctx.KeyContainer, Csp, Enumerations.ProviderType.PROV_RSA_FULL, 0u));
            Assert.True(Advapi32.CryptGetUserKey(prov, Advapi32.KeySpec.AT_KEYEXCHANGE, ref key));
            // CryptSetKeyParam takes the certificate's DER through unmanaged memory, which is
            // freed once the call returns.
            IntPtr raw = Marshal.AllocHGlobal(cert.RawData.Length);
            Marshal.Copy(cert.RawData, 0, raw, cert.RawData.Length);
            Assert.True(Advapi32.CryptSetKeyParam(key, Enumerations.KeyParamQuery.KP_CERTIFICATE, raw, 0));
            Marshal.FreeHGlobal(raw);
            Advapi32.CryptDestroyKey(key);
            Advapi32.CryptReleaseContext(prov);

            // RegisterCertificate reads the certificate off the card key using the PIN and adds it
            // to MY. It is already in fx.Added, so Dispose removes it from MY too.
            manager.RegisterCertificate(Csp, Pin);

            X509Certificate2 found = new CertUtils().GetCertificateFromStoreByThumbprint("MY", EKeyDomain.kdCurrentUser, cert.Thumbprint);
            Assert.NotNull(found);
            Assert.Equal(cert.RawData, found.RawData);
        }

        [Fact]
        public void SignThenVerify()
        {
            ICrypto crypto = NewContext(EKeySpec.ksSignature).GetCrypto();
            // RSA_SHA1 is chosen so that VerifyData with "SHA1" below checks the same hash.
            crypto.SignAlgorithm = EHashSignAlgorithm.RSA_SHA1;
            crypto.OtherPublicKey = crypto.MyPublicKey;
            byte[] data = Encoding.ASCII.GetBytes("data to be signed by the key container");

            ICryptoBlob signature = crypto.Sign(Blob(data));
            Assert.True(crypto.Verify(Blob(data), signature));
            // big-endian PKCS#1 v1.5, as an independent verifier reads it
            var rsa = (RSACryptoServiceProvider)RequestCertificate(crypto).PublicKey.Key;
            Assert.True(rsa.VerifyData(data, "SHA1", signature.ByteArray));

            // Hashing in two pieces, 10 bytes and then the rest, must give the same signature as
            // Sign, since PKCS#1 v1.5 signing is deterministic.
            crypto.HashBegin();
            crypto.HashUpdate(Blob(data.Take(10).ToArray()));
            crypto.HashUpdate(Blob(data.Skip(10).ToArray()));
            Assert.Equal(signature.ByteArray, crypto.SignFinal().ByteArray);

            // Flipping one bit of byte 3 must break verification.
            data[3] ^= 1;
            Assert.False(crypto.Verify(Blob(data), signature));
        }

        [Fact]
        public void SessionKeyWrappedForAnotherKeyDecryptsChunks()
        {
            ICrypto sender = NewContext(EKeySpec.ksEncryption).GetCrypto();
            ICrypto receiver = NewContext(EKeySpec.ksEncryption).GetCrypto();
            sender.SymAlgorithm = receiver.SymAlgorithm = ESymAlgorithm.DES3_CBC;
            // The sender makes the session key and wraps it for the receiver's public key, and the
            // receiver unwraps it into its own context.
            sender.GenerateSymKey();
            sender.OtherPublicKey = receiver.MyPublicKey;
            receiver.UnwrapSymKey(sender.WrapSymKey());

            // The 37 bytes go in chunks of 16, 16 and 5. 3DES works in 8-byte blocks, so the two
            // non-final chunks come back as 16 bytes each and the padded final one as 8.
            byte[] plain = sender.GenRandom(37).ByteArray;
            var chunks = new[] { plain.Take(16), plain.Skip(16).Take(16), plain.Skip(32) }.Select(c => c.ToArray()).ToArray();
            var cipher = chunks.Select((c, i) => sender.Encrypt(Blob(c), i == 2).ByteArray).ToArray();
            Assert.Equal(new[] { 16, 16, 8 }, cipher.Select(c => c.Length));
            // Each chunk is decrypted with the same final flag it was encrypted with, so only the
            // last one has its padding stripped.
            byte[] back = cipher.SelectMany((c, i) => receiver.Decrypt(Blob(c), i == 2).ByteArray).ToArray();
            Assert.Equal(plain, back);
        }

        [Fact]
        public void HashEqualsSha1AndMd5()
        {
            ICrypto crypto = manager.OpenVerifyContext(Csp).GetCrypto();
            byte[] data = Encoding.ASCII.GetBytes("abc");
            // SHA-1 unless another algorithm is set
            Assert.Equal(SHA1.Create().ComputeHash(data), crypto.Hash(Blob(data)).ByteArray);
            // SignAlgorithm also picks the digest that Hash uses.
            crypto.SignAlgorithm = EHashSignAlgorithm.RSA_MD5;
            Assert.Equal(MD5.Create().ComputeHash(data), crypto.Hash(Blob(data)).ByteArray);
        }

        [Fact]
        public void MachineKeyContextIsDestroyedInTheMachineKeySet()
        {
            const string name = "MachineContainer";
            int prov = 0;
            // The container is made directly in the machine key set, so Destroy has to act on that
            // set when given kdLocalMachine.
            Assert.True(Advapi32.CryptAcquireContext(ref prov, name, Csp, Enumerations.ProviderType.PROV_RSA_FULL,
                (uint)(Enumerations.AcquireContextFlags.CRYPT_NEWKEYSET | Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET)));
            Advapi32.CryptReleaseContext(prov);

            manager.OpenKeyContext(Csp, name, EKeySpec.ksSignature, EKeyDomain.kdLocalMachine, true).Destroy();
            Assert.DoesNotContain(name, manager.EnumKeyContainers(Csp, EKeyDomain.kdLocalMachine));
        }

        [Fact]
        public void MissingContainerNullCspAndWrongPinFail()
        {
            // A missing container and a null CSP name both throw.
            Assert.ThrowsAny<Exception>(() => manager.OpenKeyContext(Csp, "no such container", EKeySpec.ksSignature, EKeyDomain.kdCurrentUser, true));
            Assert.ThrowsAny<Exception>(() => manager.EnumKeyContainers(null, EKeyDomain.kdCurrentUser));

            ICSPKeyContext ctx = NewContext(EKeySpec.ksSignature);
            // A wrong PIN throws on SetPIN itself.
            Assert.ThrowsAny<Exception>(() => ctx.SetPIN("9999"));
            // no key-exchange pair in the container (NTE_NO_KEY)
            Assert.False(manager.OpenKeyContext(Csp, ctx.KeyContainer, EKeySpec.ksEncryption, EKeyDomain.kdCurrentUser, true).GetCrypto().KeyPairPresent);
        }
    }
}
