using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;


namespace Document.Signer.API
{
    /// <summary>
    /// represents an X.509 certificate
    /// </summary>
    /// Also it has methods for working with certificates and certificate stores
    public class CertManager : ICertManager
    {
        /// <summary>
        /// Error code returned when the certificate has no key provider info property.
        /// </summary>
        private const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);

        /// <summary>
        /// Creates the certificate
        /// </summary>
        /// <param name="blobCert">The blob cert.</param>
        /// <returns>The certificate, or null if it cannot be created.</returns>
        public X509Certificate2 CreateCertificate(ICryptoBlob blobCert)
        {
            // Any parse failure gives null instead of an exception, so callers must test the
            // result.
            try
            {
                return new X509Certificate2(blobCert.ByteArray);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the certificate
        /// </summary>
        /// <param name="rawCert">The raw cert.</param>
        /// <returns>The certificate, or null if it cannot be created.</returns>
        public X509Certificate2 CreateCertificate(Byte[] rawCert)
        {
            try
            {
                return new X509Certificate2(rawCert);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the system store.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyDomain">The key domain.</param>
        /// <returns>The opened store.</returns>
        /// Message can not be opened if the user has no permission or some other error occured.
        public X509Store OpenSystemStore(string name, EKeyDomain keyDomain)
        {
            X509Store store = null;
            try
            {

                // Only kdCurrentUser selects the user store; every other key domain falls through
                // to the local machine store.
                store = (keyDomain == EKeyDomain.kdCurrentUser)
                            ? new X509Store(name, StoreLocation.CurrentUser)
                            : new X509Store(name, StoreLocation.LocalMachine);

            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_OpenSystemStore_Error, ex.Message));
                // When the store cannot be constructed, null is returned before Open is reached.
                return store;
            }

            // The store is opened read-only, and errors from Open are not caught here, so they
            // reach the caller.
            store.Open(OpenFlags.ReadOnly);

            return store;
        }

        /// <summary>
        /// Opens the LDAP store.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>The opened store, or null on failure.</returns>
        /// Message can not be opened if the user has no permission or some other error occured.
        public X509Store OpenLDAPStore(string url)
        {
            X509Store store = null;

            // The LDAP provider (16) takes the URL as a null-terminated UTF-16 string, two bytes
            // per character including the terminator.
            ManagedPointer pUrl = new ManagedPointer((url.Length + 1) * 2, typeof(Byte));
            pUrl.SetContents(Encoding.Unicode.GetBytes(url + '\0'));
            IntPtr storeHandle = Crypt32.CertOpenStore(
                    16,
                    (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING,
                    0,
                    (int)Enumerations.CertificateFlags.CERT_STORE_READONLY_FLAG,
                    pUrl.Pointer);

            // A zero handle means the native open failed, and the last error is reported before
            // returning null.
            if (storeHandle == IntPtr.Zero)
            {
                Util.ReportLastError(Document.Signer.API.Properties.Strings.CertManager_OpenLDAPStore_ReportError);
                return null;
            }

            try
            {
                store = new X509Store(storeHandle);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_OpenLDAPStore_Error, ex.Message));
                return null;
            }

            return store;
        }


        /// <summary>
        /// Build Certificate Chain without Revocation
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="keyDomain">The key domain.</param>
        /// <returns>The built chain, or null on failure.</returns>
        public X509Chain BuildChainNoRev(X509Certificate2 certificate, EKeyDomain keyDomain)
        {
            X509Chain chain = null;
            try
            {
                // Passing true builds the chain in the machine context, and only kdLocalMachine
                // selects it.
                chain = new X509Chain(keyDomain == EKeyDomain.kdLocalMachine ? true : false);
                // Revocation is skipped entirely, so this chain cannot show a revoked certificate.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(certificate);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_BuildChainNoRev_Error, ex.Message));
                return null;
            }
            return chain;
        }

        /// <summary>
        /// Build Certificate chain with Revocation if needed
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="keyDomain">The key domain.</param>
        /// <param name="revocationCheckType">How revocation is checked.</param>
        /// <returns>The built chain.</returns>
        public X509Chain BuildChainRev(X509Certificate2 certificate, EKeyDomain keyDomain, ERevocationCheckType revocationCheckType)
        {
            X509Chain chain = null;
            try
            {
                chain = new X509Chain(keyDomain == EKeyDomain.kdLocalMachine ? true : false);
                // Only rcCached uses offline revocation, which consults cached lists; every other
                // type makes online requests.
                chain.ChainPolicy.RevocationMode = revocationCheckType == ERevocationCheckType.rcCached ? X509RevocationMode.Offline : X509RevocationMode.Online;
                chain.Build(certificate);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_BuildChainRev_Error, ex.Message));
                // On failure the chain may already exist without having been built, so callers can
                // get an unbuilt chain rather than null.
                return chain;
            }
            return chain;
        }

        /// <summary>
        /// Shows UI to view certificate.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <remarks>
        /// The function uses the local certificate file and the file extension association.
        /// It means that the users system must has registered Windows Certificate Viewer, otherwise it will not works.
        /// </remarks>
        public void UIView(X509Certificate2 cert)
        {
            string tempFilePath = string.Empty;
            try
            {
                // GetTempFileName creates an empty file, which is filled and then renamed to the
                // .cer name.
                tempFilePath = Path.GetTempFileName();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_UIView_TempFileError, ex.Message));
                throw new Exception(Properties.Strings.CertManager_UIView_TempFileException);
            }

            // The .cer extension lets the shell open the file with the program registered for
            // certificates.
            string newFilePath = tempFilePath + ".cer";

            try
            {
                File.WriteAllBytes(tempFilePath, cert.GetRawCertData());
                File.Move(tempFilePath, newFilePath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_UIView_CopyCertError, ex.Message));
                throw new Exception(Properties.Strings.CertManager_UIView_CopyCertException);
            }

            try
            {
                Process explorer = new Process();
                explorer.StartInfo.FileName = newFilePath;

                // The shell opens the file from its path and extension, so the temporary copy is
                // left in place after the viewer starts.
                explorer.Start();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format(Properties.Strings.CertManager_UIView_OpenCertError, ex.Message));
                throw new Exception(Properties.Strings.CertManager_UIView_OpenCertException);
            }
        }

        /// <summary>
        /// Return the object that represents the PKCS key container for a certificate's key pair.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The key context, or null on failure.</returns>
        public ICSPKeyContext GetKeyContext(X509Certificate2 certificate)
        {
            int dataSize = 0;

            // Handle is the native certificate context, which the property queries below read
            // from.
            IntPtr pCertCtx = certificate.Handle;

            if (pCertCtx == IntPtr.Zero)
            {
                throw new Exception(Properties.Strings.CertManager_GetKeyContext_InvalidHandle);
            }

            // This first call passes no buffer so the API writes the needed size into dataSize.
            bool ok = Crypt32.CertGetCertificateContextProperty(
                pCertCtx,
                Constants.CERT_KEY_PROV_INFO_PROP_ID,
                IntPtr.Zero,
                ref dataSize);

            if (!ok)
            {
                int error = Marshal.GetLastWin32Error();

                // Certificate does not have private key.
                if (error == CRYPT_E_NOT_FOUND)
                {
                    Trace.WriteLine("Certificate not found in store (first)");
                    return null;
                }

                Util.ReportLastError(Properties.Strings.CertManager_GetKeyContext_CertContextError, error);
                return null;
            }

            ManagedPointer pData = new ManagedPointer(dataSize, typeof(Byte));

            // The second call fills the buffer allocated with the size from the first call.
            ok = Crypt32.CertGetCertificateContextProperty(
                pCertCtx,
                Constants.CERT_KEY_PROV_INFO_PROP_ID,
                pData.Pointer,
                ref dataSize);

            if (!ok)
            {
                int error = Marshal.GetLastWin32Error();

                // Certificate does not have private key.
                if (error == CRYPT_E_NOT_FOUND)
                {
                    Trace.WriteLine("Certificate not found in store (second)");
                    return null;
                }

                Util.ReportLastError(Properties.Strings.CertManager_GetKeyContext_CertContextError, error);
                return null;
            }

            // Marshal the buffer into a CRYPT_KEY_PROV_INFO structure.
            pData.Size = dataSize;
            Structures.CRYPT_KEY_PROV_INFO keyInfo = (Structures.CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(
                pData.Pointer, typeof(Structures.CRYPT_KEY_PROV_INFO));

            // Acquire a handle to the key container.
            string provider = keyInfo.pwszProvName;
            string container = keyInfo.pwszContainerName;
            // The provider type goes through its string form, so a value not defined in
            // ProviderType makes Enum.Parse throw.
            Enumerations.ProviderType provType = (Enumerations.ProviderType)Enum.Parse(typeof(Enumerations.ProviderType), keyInfo.dwProvType.ToString());
            // The machine key set flag in the key provider info marks a machine key; otherwise the
            // key is taken as the current user's.
            EKeyDomain keyDomain = ((keyInfo.dwFlags & (int)Enumerations.KeySetFlags.CRYPT_MACHINE_KEYSET) != 0)
                                                ? EKeyDomain.kdLocalMachine
                                                : EKeyDomain.kdCurrentUser;

            int csp = 0;

            // The stored flags are passed on unchanged, so a machine key container is opened in
            // the machine key set.
            ok = Advapi32.CryptAcquireContext(
                ref csp,
                container,
                provider,
                provType,
                (uint)keyInfo.dwFlags);

            if (!ok)
            {
                Util.ReportLastError(Properties.Strings.CertManager_GetKeyContext_OpenContextError +
                    string.Format(Properties.Strings.CertManager_GetKeyContext_OpenContextErrorDetails, container, provider, keyInfo.dwFlags.ToString()));
                return null;
            }

            // The returned context holds the handle from CryptAcquireContext; this method does not
            // release it.
            CSPKeyContext keyContext = new CSPKeyContext();
            keyContext.Initialize(
                csp,
                keyInfo.dwKeySpec,
                provider, container,
                keyDomain);


            return keyContext;
        }

        /// <summary>
        /// Get PublicKey
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>Not supported.</returns>
        public ICryptoBlob GetPublicKey(X509Certificate2 certificate)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Returns Dname (like 'OID.2.5.4.3=SomeName, OID.2.23.133.1.2=1.0.0, O=Some Organization, OID.2.5.4.4=2, OID.1.2.840.113549.1.9.1=someaddress@example.com, L=Moscow, S=RU, OID.2.23.133.2.1=1.1.1, C=CZ') for this X509Certificate2.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The subject, or null on failure.</returns>
        public string GetSubject(X509Certificate2 certificate)
        {
            try
            {
                return certificate.Subject;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns Dname (like 'OID.2.5.4.3=Name CA, OID.2.23.133.1.2=0, O=Name, OID.2.5.4.4=Name, L=Moscow, S=RU, OID.2.23.133.2.1=1.1.1, C=RU') for this X509Certificate2.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <returns>The issuer, or null on failure.</returns>
        public string GetIssuer(X509Certificate2 certificate)
        {
            try
            {
                return certificate.IssuerName.Name;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Get certificate is CA (key usage allows certificate signing)
        /// </summary>
        /// <param name="rawCertificate">The raw certificate.</param>
        /// <returns>True if the certificate may sign certificates.</returns>
        public bool IsCA(byte[] rawCertificate)
        {
            // This stays false, so the result is true only when a key usage extension allows
            // certificate signing.
            bool foundKeyUsageExtension = false;

            // Parsing errors from the raw bytes are not caught and reach the caller.
            X509Certificate2 cert = new X509Certificate2(rawCertificate);

            foreach (var extension in cert.Extensions)
            {
                // This is the key usage extension; certificates without one are never treated as
                // authorities here.
                if (extension.Oid.Value == "2.5.29.15")
                {
                    X509KeyUsageExtension keyUsage = (X509KeyUsageExtension)extension;

                    if ((keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0)
                        return true;
                }
            }
            return foundKeyUsageExtension;
        }

        /// <summary>
        /// Get Common name (CN) of certificate
        /// </summary>
        /// <param name="dname">The distinguished name.</param>
        /// <returns>The common name, or an empty string.</returns>
        public string GetCommonName(string dname)
        {
            string commonName = string.Empty;
            string name = string.Empty;

            // The name is split on every comma, so a common name whose value contains a comma is
            // cut at that comma.
            string[] values = dname.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var value in values)
            {
                name = value.Trim();
                // Any part starting with "cn" matches case-insensitively, so an attribute such as
                // "cnx=" would match too, and Substring(3) skips the "CN=" prefix; the first match
                // wins.
                if (name.StartsWith("cn", StringComparison.InvariantCultureIgnoreCase))
                {
                    commonName = name.Substring(3);
                    break;
                }
            }

            // When no common name is found the result is an empty string, not null.
            return commonName;
        }

    }
}
