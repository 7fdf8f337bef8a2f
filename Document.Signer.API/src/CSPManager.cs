/*
 * Wraps the Windows CryptoAPI (advapi32 and crypt32 through P/Invoke) to list RSA-full providers
 * and their key containers, open or create key contexts, delete containers and tie certificates to
 * the keys that back them. Most native queries use the two-call pattern: a first call with no
 * buffer returns the needed size, and a second call fills a buffer of that size.
 * CreateNewKeyContext runs in a fixed order. GenRandom supplies the bytes for a unique container
 * name, CreateContext acquires the container and generates the key pair, and
 * MakeSelfSignedCertificate signs a placeholder certificate with that key, stores it and links it
 * back to the container. Errors either go to Debug output followed by a plain Exception, or are
 * passed to Util.ReportLastError with a message taken from the Strings resources.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
    /// <summary>Implements the ICSPManager interface</summary>
    /// <remarks>
    /// This class provides functionality for generating key context objects and enumerating crypto service providers
    /// and containers.
    /// </remarks>
    public class CSPManager : ICSPManager
    {
        /// <summary>
        /// Provider type used by every acquire, default-provider query and enumeration here, either
        /// through this constant or by naming PROV_RSA_FULL directly. EnumCSPs also uses it as a
        /// filter, keeping only providers that report this type.
        /// </summary>
        public const Enumerations.ProviderType PROVIDER_TYPE = Enumerations.ProviderType.PROV_RSA_FULL;
        /// <summary>
        /// Provider name compared with == (exact and case-sensitive) in CreateContext. For this
        /// provider the requested container name is dropped and CRYPT_NEWKEYSET is never added, so
        /// the provider's default container is used instead.
        /// </summary>
        private const string NetSetCSP = "NSTSign CSP";

        //*********************************************************************
        // Purpose : Retrieves the default CSP
        // Exceptions : Generic exception if any step fails
        //*********************************************************************
        public string DefaultCSP(EKeyDomain keyDomain)
        {
            // Two-call query. The first call passes a null buffer so that BSize receives the size
            // the name needs, and the second call fills a buffer created from that size. keyDomain
            // is passed straight through as the call's flags argument and chooses which default is
            // read.
            int BSize = 0;
            StringBuilder strCSPName = null;
            // A failure on the sizing call throws at once. No buffer has been made yet, so there
            // is nothing to clean up.
            bool bRet = Advapi32.CryptGetDefaultProvider(PROVIDER_TYPE, keyDomain, (StringBuilder)null, ref BSize);
            if (bRet == false)
            {
                Debug.WriteLine(Strings.CSPManager_DefaultCSP_ErrorCryptGetDefaultProvider_First);
                throw new Exception(Strings.CSPManager_DefaultCSP_ExceptionCryptGetDefaultProvider);
            }

            // The buffer is built from the count returned by the first call. A capacity too small
            // for the name would make the second call fail and reach the throw below.
            strCSPName = new StringBuilder(BSize);
            bRet = Advapi32.CryptGetDefaultProvider(PROVIDER_TYPE, keyDomain, strCSPName, ref BSize);
            if (bRet == false)
            {
                Debug.WriteLine(Strings.CSPManager_DefaultCSP_ErrorCryptGetDefaultProvider_Second);
                throw new Exception(Strings.CSPManager_DefaultCSP_ExceptionCryptGetDefaultProvider);
            }
            // The StringBuilder holds the provider name up to its terminating null, so ToString
            // gives the plain name.
            return strCSPName.ToString();
        }

        //***********************************************************************
        // Purpose : Retrieves a list of all available csps
        // Exceptions : Generic exception if any step fails
        //***********************************************************************
        public string[] EnumCSPs()
        {
            // Walks provider indexes 0, 1, 2, … until the API reports ERROR_NO_MORE_ITEMS, so an
            // empty provider list yields an empty array and not an exception. Each index is
            // queried twice, once for the name size and once for the name itself.
            ArrayList listCSPs = new ArrayList();
            int dwEnum = 0;
            while (true)
            {
                int BSize = 0;
                // Reset on every pass because it is passed by ref: each call overwrites it with
                // the type of the provider at dwEnum, and that value is what the filter below
                // tests.
                Enumerations.ProviderType providerType = PROVIDER_TYPE;
                StringBuilder szName = null;
                bool bRet = Advapi32.CryptEnumProviders(
                    dwEnum // dwIndex
                    , ref providerType // pdpType
                    , szName // pszProvName
                    , ref BSize // pcbProvName
                );
                // Running past the last provider is the normal way out of the loop. Any other
                // Win32 error is logged and rethrown with its numeric code formatted into the
                // message.
                if (bRet == false)
                {
                    int nError = Marshal.GetLastWin32Error();
                    if (nError == (int)Enumerations.Win32ErrorCode.ERROR_NO_MORE_ITEMS)
                        break;

                    Debug.WriteLine(Strings.CSPManager_EnumCSPs_ErrorCryptEnumProviders_First);
                    throw new Exception(string.Format(Strings.CSPManager_EnumCSPs_ExceptionCryptEnumProviders, nError.ToString()));
                }

                // The second call reuses the same index and the size from the first call, so it
                // reads the same provider's name.
                szName = new StringBuilder(BSize);
                bRet = Advapi32.CryptEnumProviders(
                    dwEnum // dwIndex
                    , ref providerType // pdpType
                    , szName // pszProvName
                    , ref BSize // pcbProvName
                );
                if (bRet == false)
                {
                    int nError = Marshal.GetLastWin32Error();
                    // The provider list can change between the two calls. Treating
                    // ERROR_NO_MORE_ITEMS as the end here as well keeps that case from becoming an
                    // exception.
                    if (nError == (int)Enumerations.Win32ErrorCode.ERROR_NO_MORE_ITEMS)
                        break;

                    Debug.WriteLine(Strings.CSPManager_EnumCSPs_ErrorCryptEnumProviders_Second);
                    throw new Exception(string.Format(Strings.CSPManager_EnumCSPs_ExceptionCryptEnumProviders, nError.ToString()));
                }

                // Only providers whose reported type equals PROVIDER_TYPE are kept. For example,
                // index 3 reporting a different type is skipped, and the loop goes on with index
                // 4.
                if (providerType == PROVIDER_TYPE)
                    listCSPs.Add(szName.ToString());

                // The index advances whether or not the provider was kept. Without this step the
                // same provider would be fetched forever.
                dwEnum++;
            }

            // ArrayList.ToArray(Type) returns an Array whose runtime type is string[], so the cast
            // holds.
            return (string[])listCSPs.ToArray(typeof(string));
        }

        //***************************************************************
        // Purpose : Enumerates the key containers inside a given csp
        // Inputs : csp name
        // Exceptions : Generic exception if any step fails
        //***************************************************************
        public string[] EnumKeyContainers(string CSP, EKeyDomain keyDomain)
        {
            // Only null is rejected here. An empty name is passed on to CryptAcquireContext, which
            // decides whether it is valid.
            if (null == CSP)
                throw new Exception(Strings.CSPManager_EnumKeyContainers_InvalidCSP);

            // CRYPT_MACHINE_KEYSET makes the enumeration list machine-wide containers instead of
            // the current user's.
            uint dwAcquireContextFlags = 0;
            if (keyDomain == EKeyDomain.kdLocalMachine)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET;

            int hCryptProvInfo = 0;
            // CRYPT_VERIFYCONTEXT opens the provider without binding to any container. That is
            // enough for listing container names, and no key material is touched.
            bool bRet = Advapi32.CryptAcquireContext(
                ref hCryptProvInfo // phProv
                , null // szContainer
                , CSP // szProvider
                , PROVIDER_TYPE // dwProvType
                , dwAcquireContextFlags | (uint)Enumerations.AcquireContextFlags.CRYPT_VERIFYCONTEXT // dwFlags
            );
            if (!bRet)
            {
                Debug.WriteLine(Strings.CSPManager_EnumKeyContainers_ErrorCryptAcquireContext);
                throw new Exception(Strings.CSPManager_EnumKeyContainers_ExceptionCryptAcquireContext);
            }

            ArrayList listContainers = new ArrayList();
            int nLength = 0;
            // With CRYPT_FIRST and a null buffer, PP_ENUMCONTAINERS returns in nLength the buffer
            // size needed for the longest container name. ERROR_NO_MORE_ITEMS at this point means
            // the provider holds no containers, so the context is released and an empty array is
            // returned.
            bRet = Advapi32.CryptGetProvParam(
                hCryptProvInfo // hProv
                , Enumerations.GetParamTypes.PP_ENUMCONTAINERS // dwParam
                , IntPtr.Zero // pbData
                , ref nLength // pdwDataLen
                , Enumerations.GetParamFlags.CRYPT_FIRST // dwFlags
            );
            if (!bRet)
            {
                int nError = Marshal.GetLastWin32Error();
                if (nError != (int)Enumerations.Win32ErrorCode.ERROR_NO_MORE_ITEMS)
                {
                    Debug.WriteLine(Strings.CSPManager_EnumKeyContainers_ErrorCryptGetProvParam_First);
                    throw new Exception(string.Format(Strings.CSPManager_EnumKeyContainers_ExceptionCryptGetProvParam, nError.ToString()));
                }
                Advapi32.CryptReleaseContext(hCryptProvInfo);
                return new string[] { };
            }

            // CRYPT_FIRST restarts the provider's internal enumeration cursor. Only the first
            // filling call may pass it, and later calls pass no flag so the provider moves on to
            // the next name.
            bool bFirst = true;
            int nMaxLength = nLength;

            // The sizing call gives the length of the longest name, while each call may shrink
            // nLength to the length of the name just returned, so every pass starts again from
            // the longest length.
            while (true)
            {
                nLength = nMaxLength;
                // A fresh buffer of the longest-name size is made on every pass, so a long name
                // never lands in a buffer sized for a shorter one.
                ManagedPointer BName = new ManagedPointer(nLength, typeof(byte));
                bRet = Advapi32.CryptGetProvParam(
                    hCryptProvInfo // hProv
                    , Enumerations.GetParamTypes.PP_ENUMCONTAINERS // dwParam
                    , BName.Pointer // pbData
                    , ref nLength // pdwDataLen
                    , bFirst ? Enumerations.GetParamFlags.CRYPT_FIRST : Enumerations.GetParamFlags.NONE // dwFlags
                );

                // Cleared straight after the first filling call, so even if that call's result is
                // discarded the next call continues the enumeration instead of restarting it.
                bFirst = false;

                if (!bRet)
                {
                    int nError = Marshal.GetLastWin32Error();
                    // End of the enumeration. The break skips the release inside this block
                    // because the context is released once after the loop.
                    if (nError == (int)Enumerations.Win32ErrorCode.ERROR_NO_MORE_ITEMS)
                        break;
                    Advapi32.CryptReleaseContext(hCryptProvInfo);
                    Debug.WriteLine(Strings.CSPManager_EnumKeyContainers_ErrorCryptGetProvParam_Second);
                    throw new Exception(string.Format(Strings.CSPManager_EnumKeyContainers_ExceptionCryptGetProvParam, nError.ToString()));
                }

                // The buffer may be longer than the name. Cutting at the first zero byte drops the
                // terminator and the padding, so a 40-byte buffer holding "abc" followed by zeros
                // gives zeroIndex 3 and the string "abc". If no zero byte is present, the whole
                // buffer is decoded.
                byte[] Bytes = BName.GetBytes();
                int zeroIndex = FindZeroIndex(Bytes);
                listContainers.Add(
                    Encoding.ASCII.GetString(Bytes, 0, zeroIndex == -1 ? Bytes.Length : zeroIndex)
                );
            }
            // Released only after all names have been copied into managed strings, which no longer
            // depend on the native context.
            Advapi32.CryptReleaseContext(hCryptProvInfo);
            return (string[])listContainers.ToArray(typeof(string));
        }

        //*************************************
        // Purpose : Opens an existing key context
        // Exceptions : ArgumentException if any of the arguments are invalid
        //*************************************
        public ICSPKeyContext OpenKeyContext(
              string CSP
            , string keyContainer
            , EKeySpec keySpec
            , EKeyDomain keyDomain
            , bool silent
        )
        {
            // Opens an existing named container: New is false, so no container is created and no
            // key is generated, and no PIN is set. A nonzero keySpec keeps CreateContext from
            // adding CRYPT_VERIFYCONTEXT. A null or empty name throws ArgumentNullException with
            // the parameter name.
            if ((CSP == null) || (CSP.Length == 0))
                throw new ArgumentNullException("CSP");

            if ((keyContainer == null) || (keyContainer.Length == 0))
                throw new ArgumentNullException("KeyContainer");

            // keySpec is cast to int because CreateContext uses 0 to mean "verify context", and
            // any other value is treated as an AT_ key slot.
            return CreateContext(CSP, keyContainer, keyDomain, (int)keySpec, silent, false, false, false, 0, null);
        }

        public ICSPKeyContext OpenDefaultKeyContext(
              string CSP
            , EKeySpec keySpec
            , EKeyDomain keyDomain
            , bool silent
        )
        {
            // With a null container, CryptAcquireContext opens the provider's default container.
            // CreateContext then asks the provider for that container's name, so the returned
            // context still carries a container name.
            if ((CSP == null) || (CSP.Length == 0))
                throw new ArgumentNullException("CSP");

            return CreateContext(CSP, null, keyDomain, (int)keySpec, silent, false, false, false, 0, null);
        }

        public ICSPKeyContext OpenVerifyContext(string CSP)
        {
            // A key spec of 0 makes CreateContext request CRYPT_VERIFYCONTEXT and skip the
            // default-container lookup. The context can hash, verify and use public keys but has
            // no access to persisted private keys.
            if ((CSP == null) || (CSP.Length == 0))
                throw new ArgumentNullException("CSP");

            return CreateContext(CSP, null, EKeyDomain.kdCurrentUser, 0, false, false, false, false, 0, null);
        }

        public ICSPKeyContext OpenDefaultVerifyContext()
        {
            // With a null provider name, CryptAcquireContext falls back to the default provider of
            // PROVIDER_TYPE for the current user.
            return CreateContext(null, null, EKeyDomain.kdCurrentUser, 0, false, false, false, false, 0, null);
        }

        public ICSPKeyContext CreateNewKeyContext(
              short keySize
            , string CSP
            , EKeySpec keySpec
            , EKeyDomain keyDomain
            , bool exportable
            , bool userProtected
            , bool silent
            , string PIN
        )
        {
            // The key size is not checked here. CreateContext rejects negative sizes, and 0 is
            // passed to CryptGenKey, which then picks its default length.
            if ((CSP == null) || (CSP.Length == 0))
                throw new ArgumentNullException("CSP");

            // Marshal.SizeOf(typeof(Guid)) is 16, which matches the byte count the Guid
            // constructor requires. The random bytes make it unlikely that two new containers
            // collide on a name.
            Guid guid = new Guid(GenRandom(Marshal.SizeOf(typeof(Guid))));
            // The "B" format wraps the GUID in braces, giving a container name such as
            // "PelriDex:{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}".
            string Container = "PelriDex:" + guid.ToString("B");

            // New is true, so CreateContext adds CRYPT_NEWKEYSET (except for NetSetCSP), sets the
            // PIN if one is given, and generates a key pair of keySize bits in the keySpec slot
            // with the exportable and user-protected flags applied.
            CSPKeyContext CryptoKey = CreateContext(CSP, Container, keyDomain, (int)keySpec,
                silent, true, exportable, userProtected, keySize, PIN);
            // The crypto object is taken from the context that now holds the generated key.
            // MakeSelfSignedCertificate reads its public key and signs with it, so this must come
            // after the key is generated.
            ICrypto rsa = CryptoKey.GetCrypto();
            // Places a placeholder certificate for the new key in the REQUEST store and links it
            // to Container. Any error reported there comes after the container and key already
            // exist.
            MakeSelfSignedCertificate(CSP, Container, keySpec, keyDomain, rsa);
            return (CryptoKey);
        }

        public void ImportCertificate(
            X509Certificate2 certificate,
            EKeyDomain keyDomain)
        {
            throw new Exception("Not implemented");
        }

        public void RegisterCertificate(string CSP, string PIN)
        {
            // Both values are required because each container found is unlocked with the PIN
            // before its key is read.
            if (string.IsNullOrEmpty(CSP))
                throw new ArgumentNullException("CSP");

            if (string.IsNullOrEmpty(PIN))
                throw new ArgumentNullException("PIN");

            // Everything below sits inside one try. Any exception, including those raised through
            // Util.ReportLastError, is rethrown as a plain Exception whose message is the resource
            // prefix followed by the original message, and the original exception is not attached
            // as an inner exception.
            try
            {
                // Acquired with flags 0, which opens the provider's default container for the
                // current user. The handle is used here only to enumerate container names and is
                // released before any container is processed.
                int hProv = 0;

                // 1. Enumerate containers.
                bool bRet = Advapi32.CryptAcquireContext(
                    ref hProv // phProv
                    , null // szContainer
                    , CSP // szProvider
                    , PROVIDER_TYPE // dwProvType
                    , 0u // dwFlags
                );
                if (!bRet)
                    Util.ReportLastError(string.Format(Strings.CSPManager_RegisterCertificate_ErrorCryptAcquireContext, CSP));

                ArrayList listContainers = new ArrayList();
                int nLength = 0;
                // Same sizing call as in EnumKeyContainers. Unlike there, any failure,
                // ERROR_NO_MORE_ITEMS included, releases the context and is passed to
                // Util.ReportLastError with the captured error code.
                bRet = Advapi32.CryptGetProvParam(
                    hProv // hProv
                    , Enumerations.GetParamTypes.PP_ENUMCONTAINERS // dwParam
                    , IntPtr.Zero // pbData
                    , ref nLength // pdwDataLen
                    , Enumerations.GetParamFlags.CRYPT_FIRST // dwFlags
                );
                if (!bRet)
                {
                    int nError = Marshal.GetLastWin32Error();
                    Advapi32.CryptReleaseContext(hProv);
                    Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptGetProvParam, nError);
                }

                // Same enumeration as in EnumKeyContainers: CRYPT_FIRST on the first filling call
                // only, and every name trimmed at its first zero byte.
                bool bFirst = true;
                ManagedPointer BName;
                byte[] Bytes;
                int zeroIndex;
                // Each call may shrink nLength to the name just returned, so every pass starts
                // again from the longest length that the sizing call gave.
                int nMaxLength = nLength;

                while (true)
                {
                    nLength = nMaxLength;
                    BName = new ManagedPointer(nLength, typeof(byte));
                    bRet = Advapi32.CryptGetProvParam(
                        hProv // hProv
                        , Enumerations.GetParamTypes.PP_ENUMCONTAINERS // dwParam
                        , BName.Pointer // pbData
                        , ref nLength // pdwDataLen
                        , bFirst ? Enumerations.GetParamFlags.CRYPT_FIRST : Enumerations.GetParamFlags.NONE // dwFlags
                    );

                    bFirst = false;

                    if (!bRet)
                    {
                        int nError = Marshal.GetLastWin32Error();
                        if (nError == (int)Enumerations.Win32ErrorCode.ERROR_NO_MORE_ITEMS)
                            break;

                        Advapi32.CryptReleaseContext(hProv);
                        Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptGetProvParam, nError);
                    }

                    // Decoding stops at the first zero byte, so the trailing padding in the
                    // longest-name buffer is not part of the name.
                    Bytes = BName.GetBytes();
                    zeroIndex = FindZeroIndex(Bytes);
                    listContainers.Add(
                        Encoding.ASCII.GetString(Bytes, 0, zeroIndex == -1 ? Bytes.Length : zeroIndex)
                    );
                }

                // 2. Close context
                Advapi32.CryptReleaseContext(hProv);

                // Stays IntPtr.Zero when the provider has no containers, because the store is
                // opened only if at least one container was found.
                IntPtr hStore = IntPtr.Zero;
                // The store name goes to CertOpenStore as a raw pointer to a wide string. It is
                // therefore encoded as UTF-16 with an explicit terminating null, giving 6 bytes
                // for "MY\0".
                byte[] Name = Encoding.Unicode.GetBytes("MY\0");
                ManagedPointer ManName = new ManagedPointer(Name.Length, typeof(byte));
                ManName.SetContents(Name);
                if (listContainers.Count > 0)
                {
                    // CERT_STORE_PROV_SYSTEM with the current-user location opens the user's
                    // personal ("MY") system store, which receives every certificate found below.
                    hStore = Crypt32.CertOpenStore(
                        (int)Enumerations.CertStoreProvider.CERT_STORE_PROV_SYSTEM,		// lpszStoreProvider
                        0,																// dwEncodingType
                        0,																// dwFlags
                        (int)Enumerations.CertificateFlags.CERT_SYSTEM_STORE_CURRENT_USER, // dwFlags
                        ManName.Pointer													// szSubSystemProtocol
                    );
                    if (hStore == IntPtr.Zero)
                        Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCertOpenStore);
                }

                // 3. foreach container, find the certificate that uses it and add it to the store
                int hCtx;
                ManagedPointer PVoid;
                int nSize;
                ManagedPointer ManBlob;
                int hKey;
                int dwSize;
                IntPtr pCert;
                Structures.CERT_CONTEXT CertContext;
                Structures.CRYPT_KEY_PROV_INFO KeyInfo;
                ManagedStructPointer MansKeyInfo;
                IntPtr pCertProvInfo;
                Structures.CERT_CONTEXT CertProvContext;

                foreach (string container in listContainers)
                {
                    // a.	CryptAcquireContext
                    hCtx = 0;
                    // Each container is opened with CRYPT_SILENT so the provider never shows UI.
                    // If a container cannot be opened, the failure goes to Util.ReportLastError
                    // with the provider, container and flag name, and the else branch with all
                    // further steps is skipped.
                    bRet = Advapi32.CryptAcquireContext(
                        ref hCtx // phProv
                        , container // szContainer
                        , CSP // szProvider
                        , PROVIDER_TYPE // dwProvType
                        , (uint)Enumerations.AcquireContextFlags.CRYPT_SILENT // dwFlags
                    );
                    if (!bRet)
                    {
                        Util.ReportLastError(
                            string.Format(Strings.CSPManager_RegisterCertificate_ReportCryptAcquireContext,
                                CSP,
                                container,
                                Enum.Format(typeof(Enumerations.AcquireContextFlags),
                                    Enumerations.AcquireContextFlags.CRYPT_SILENT,
                                    "G")
                            )
                        );
                    }
                    else
                    {
                        // CryptSetProvParam with the PIN
                        ManBlob = new ManagedPointer(PIN.Length + 1, typeof(byte));
                        // The PIN is sent as ASCII with a terminating null, so "1234" becomes the
                        // 5 bytes 31 32 33 34 00. This matches the PIN.Length + 1 buffer.
                        ManBlob.SetContents(Encoding.ASCII.GetBytes(PIN + "\0"));
                        // PP_KEYEXCHANGE_PIN is set because only the AT_KEYEXCHANGE key is read
                        // below. On failure the container context is released and the store is
                        // force-closed before the error is reported.
                        bRet = Advapi32.CryptSetProvParam(
                            hCtx // hProv
                            , Enumerations.GetParamTypes.PP_KEYEXCHANGE_PIN // dwParam
                            , ManBlob.Pointer // pbData
                            , Enumerations.GetParamFlags.NONE // dwFlags
                        );
                        if (!bRet)
                        {
                            int nError = Marshal.GetLastWin32Error();
                            Advapi32.CryptReleaseContext(hCtx);
                            Crypt32.CertCloseStore(hStore, (int)Enumerations.CertCloseDWFlags.CERT_CLOSE_STORE_FORCE_FLAG);
                            Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptSetProvParam, nError);
                        }

                        // b.	CryptGetUserKey
                        hKey = 0;
                        PVoid = new ManagedPointer(1, typeof(IntPtr));
                        // Only the key-exchange pair of each container is examined. A container
                        // without one takes the error branch, which releases the context.
                        bRet = Advapi32.CryptGetUserKey(hCtx, Advapi32.KeySpec.AT_KEYEXCHANGE, ref hKey);
                        if (!bRet)
                        {
                            int nError = Marshal.GetLastWin32Error();
                            Advapi32.CryptReleaseContext(hCtx);
                            Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptGetUserKey, nError);
                        }
                        else
                        {
                            // c.	CryptGetKeyParam
                            dwSize = 0;
                            // A null buffer asks only for the size of the certificate stored with
                            // the key, returned in dwSize. A key with no stored certificate fails
                            // here, and its context is released.
                            bRet = Advapi32.CryptGetKeyParam(
                                hKey // hKey
                                , Enumerations.KeyParamQuery.KP_CERTIFICATE // dwParam
                                , IntPtr.Zero // pbData
                                , ref dwSize // pdwDataLen
                            );
                            if (!bRet)
                            {
                                int nError = Marshal.GetLastWin32Error();
                                Advapi32.CryptDestroyKey(hKey);
                                Advapi32.CryptReleaseContext(hCtx);
                                Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptGetKeyParam, nError);
                            }
                            else
                            {
                                // The buffer is sized from the first call. The second call fills
                                // it, and dwSize ends up holding the exact encoded length used
                                // when the context is created.
                                ManagedPointer byCert = new ManagedPointer(dwSize, typeof(byte));
                                bRet = Advapi32.CryptGetKeyParam(
                                    hKey // hKey
                                    , Enumerations.KeyParamQuery.KP_CERTIFICATE // dwParam
                                    , byCert.Pointer // pbData
                                    , ref dwSize // pdwDataLen
                                );
                                if (!bRet)
                                {
                                    int nError = Marshal.GetLastWin32Error();
                                    Advapi32.CryptDestroyKey(hKey);
                                    Advapi32.CryptReleaseContext(hCtx);
                                    Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCryptGetKeyParam, nError);
                                }
                                else
                                {
                                    // d.	CryptDestroyKey
                                    Advapi32.CryptDestroyKey(hKey);
                                    // Destroying the handle frees only the handle: the key stays
                                    // in the container, and the certificate bytes are already in
                                    // byCert.
                                    hKey = 0;
                                    // e.	CertCreateCertificateContext
                                    pCert = IntPtr.Zero;
                                    // Builds a certificate context from the DER bytes read from
                                    // the key. CertCreateCertificateContext keeps its own copy of
                                    // the encoding, so the context does not depend on the byCert
                                    // buffer.
                                    pCert = Crypt32.CertCreateCertificateContext(
                                        (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING //dwCertEncodingType
                                        , byCert.Pointer  // pbCertEncoded
                                        , dwSize // cbCertEncoded
                                    );
                                    if (pCert == IntPtr.Zero)
                                    {
                                        int nError = Marshal.GetLastWin32Error();
                                        Advapi32.CryptReleaseContext(hCtx);
                                        Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCertCreateCertificateContext, nError);
                                    }
                                    else
                                    {
                                        // f.	CertSetCertificateContextProperty
                                        CertContext = (Structures.CERT_CONTEXT)Marshal.PtrToStructure(
                                            byCert.Pointer
                                            , typeof(Structures.CERT_CONTEXT)
                                        );

                                        // The provider info names this container, this provider
                                        // and AT_KEYEXCHANGE, with dwFlags 0 meaning a
                                        // current-user keyset. This is how a certificate in the
                                        // store is later traced back to its private key.
                                        KeyInfo.dwKeySpec = Advapi32.KeySpec.AT_KEYEXCHANGE;
                                        KeyInfo.pwszContainerName = container;
                                        KeyInfo.pwszProvName = CSP;
                                        KeyInfo.dwProvType = (int)PROVIDER_TYPE;
                                        KeyInfo.dwFlags = 0;
                                        KeyInfo.cProvParam = 0;
                                        KeyInfo.rgProvParam = IntPtr.Zero;
                                        // The structure is placed in unmanaged memory because
                                        // CertSetCertificateContextProperty takes the data as a
                                        // pointer.
                                        MansKeyInfo = new ManagedStructPointer(KeyInfo);

                                        pCertProvInfo = pCert;
                                        CertProvContext =
                                            (Structures.CERT_CONTEXT)Marshal.PtrToStructure(
                                                pCertProvInfo
                                                , typeof(Structures.CERT_CONTEXT)
                                            );

                                        // CERT_KEY_PROV_INFO_PROP_ID attaches the link to the
                                        // context. When the context is added to a store, the
                                        // property is stored with it.
                                        bRet = Crypt32.CertSetCertificateContextProperty(
                                            pCertProvInfo // pCertContext
                                            , (int)Enumerations.CertPropId.CERT_KEY_PROV_INFO_PROP_ID // dwPropId
                                            , (int)Enumerations.CertSetPropertyDWFlags.NONE // dwFlags
                                            , MansKeyInfo.Pointer // pvData
                                        );
                                        // On success the context goes to
                                        // CertAddCertificateContextToStore with
                                        // CERT_STORE_ADD_REPLACE_EXISTING, so running this again
                                        // for the same certificate replaces the stored copy
                                        // instead of failing. The container context is released on
                                        // both outcomes of the add.
                                        if (!bRet)
                                        {
                                            int nError = Marshal.GetLastWin32Error();
                                            Advapi32.CryptReleaseContext(hCtx);
                                            Util.ReportLastError(Strings.CSPManager_RegisterCertificate_ErrorCertSetCertificateContextProperty, nError);
                                        }
                                        else
                                        {
                                            // g.	CertAddCertificateContextToStore
                                            bRet = Crypt32.CertAddCertificateContextToStore(
                                                 hStore // hCertStore
                                                , pCertProvInfo // pCertContext
                                                , (int)(Enumerations.CertStoreAddDisposition.CERT_STORE_ADD_REPLACE_EXISTING) // dwAddDisposition
                                                , IntPtr.Zero
                                            );
                                            if (!bRet)
                                            {
                                                int nError = Marshal.GetLastWin32Error();
                                                Advapi32.CryptReleaseContext(hCtx);
                                                Util.ReportLastError(
                                                    Strings.CSPManager_RegisterCertificate_ErrorCertAddCertificateContextToStore
                                                    , nError
                                                );
                                            }
                                            else
                                                Advapi32.CryptReleaseContext(hCtx);
                                            // h.	CryptReleaseContext
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // 4. close store
                Crypt32.CertCloseStore(hStore, (int)Enumerations.CertCloseDWFlags.CERT_CLOSE_STORE_FORCE_FLAG);
            }
            catch (Exception exc)
            {
                // The prefix and the original message are joined directly, so any separator has to
                // come from the resource string.
                throw new Exception(Strings.CSPManager_RegisterCertificate_Exception + exc.Message);
            }
        }

        public void DestroyKeys(string CSP, string container, EKeyDomain keyDomain)
        {
            // Both values are required and are checked before any native call. Failures throw a
            // plain Exception, not an ArgumentException.
            if ((CSP == null) || (CSP.Length == 0))
            {
                throw new Exception(Strings.CSPManager_DestroyKeys_InvalidCSP);
            }

            if ((container == null) || (container.Length == 0))
            {
                throw new Exception(Strings.CSPManager_DestroyKeys_InvalidContainer);
            }

            // The same machine-keyset choice as the other methods, so a container is deleted from
            // the key domain it was created in.
            uint dwAcquireContextFlags = 0;
            if (keyDomain == EKeyDomain.kdLocalMachine)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET;

            int hCryptProv = 0;
            // CRYPT_DELETEKEYSET deletes the named container and all keys in it. With this flag
            // CryptAcquireContext returns no usable handle, so nothing is released afterwards.
            bool bRet = Advapi32.CryptAcquireContext(
                ref hCryptProv // phProv
                , container // szContainer
                , CSP // szProvider
                , PROVIDER_TYPE // dwProvType
                , dwAcquireContextFlags | (uint)Enumerations.AcquireContextFlags.CRYPT_DELETEKEYSET // dwFlags
            );
            if (!bRet)
            {
                Util.ReportLastError(string.Format(Strings.CSPManager_DestroyKeys_ErrorCryptAcquireContext, CSP, container));
            }
        }

        #region Helpers
        /// <summary>
        /// Returns the index of the first zero byte, or -1 if the buffer has none. For example,
        /// {0x61, 0x62, 0x00, 0x00} gives 2, and {0x61, 0x62} gives -1.
        /// </summary>
        static int FindZeroIndex(byte[] input)
        {
            for (int i = 0; i < input.Length; ++i)
                if (input[i] == 0)
                    return i;

            return -1;
        }

        private CSPKeyContext CreateContext(
              string CSP
            , string Container
            , EKeyDomain KD
            , int KeySpec
            , bool Silent
            , bool New
            , bool Exportable
            , bool UserProtected
            , short KeySize
            , string PIN
        )
        {
            // Shared by every Open* and CreateNew* method. It builds the acquire flags, opens the
            // context, sets the PIN if one is given, generates a key when New is true and fills a
            // CSPKeyContext. A negative size is rejected because the value is shifted into the
            // upper 16 bits of the CryptGenKey flags.
            if (KeySize < 0)
                throw new ArgumentException(Strings.CSPManager_CreateContext_InvalidKeySize, "KeySize");

            // The flags accumulate from the arguments. For example, kdLocalMachine with a nonzero
            // KeySpec, Silent true and New false gives CRYPT_MACHINE_KEYSET | CRYPT_SILENT.
            uint dwAcquireContextFlags = 0;
            if (KD == EKeyDomain.kdLocalMachine)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET;

            // A KeySpec of 0 is how the verify-context callers ask for a context that is not tied
            // to any container.
            if (KeySpec == 0)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_VERIFYCONTEXT;

            if (Silent)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_SILENT;

            // For this provider any requested container name is replaced with null, so the acquire
            // opens its default container, and the lookup further down then reads that container's
            // name.
            if (CSP == NetSetCSP)
            {
                Container = null;
            }

            // CRYPT_NEWKEYSET makes the acquire create the container and fail if one with that
            // name already exists.
            if (New && CSP != NetSetCSP)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_NEWKEYSET;

            int hCryptProv = 0;
            // A null Container opens the provider's default container, or no container when
            // CRYPT_VERIFYCONTEXT is set. A null CSP uses the default provider for PROVIDER_TYPE.
            bool bRet = Advapi32.CryptAcquireContext(
                ref hCryptProv // phProv
                , Container // szContainer
                , CSP // szProvider
                , PROVIDER_TYPE // dwProvType
                , dwAcquireContextFlags // dwFlags
            );
            if (!bRet)
            {
                // The report includes the container, provider and numeric flags, so a failed
                // acquire can be matched to the exact flag combination tried.
                Util.ReportLastError(
                    string.Format(
                        Strings.CSPManager_CreateContext_ErrorCryptAcquireContext,
                        Container,
                        CSP,
                        dwAcquireContextFlags.ToString()
                    )
                );
            }

            Enumerations.GetParamTypes dwProvParam;
            ManagedPointer ManBlob;

            // The PIN is set before any key is generated so the provider can authenticate without
            // asking. AT_KEYEXCHANGE maps to PP_KEYEXCHANGE_PIN and AT_SIGNATURE to
            // PP_SIGNATURE_PIN. Any other KeySpec, 0 included, throws, but only when a PIN was
            // supplied.
            if (!string.IsNullOrEmpty(PIN))
            {
                switch ((Enumerations.KeySpec)KeySpec)
                {
                    case Enumerations.KeySpec.AT_KEYEXCHANGE:
                        dwProvParam = Enumerations.GetParamTypes.PP_KEYEXCHANGE_PIN;
                        break;
                    case Enumerations.KeySpec.AT_SIGNATURE:
                        dwProvParam = Enumerations.GetParamTypes.PP_SIGNATURE_PIN;
                        break;
                    default:
                        throw new ArgumentException(Strings.CSPManager_CreateContext_InvalidKeySpec + KeySpec.ToString(), "KeySpec");
                }

                // The PIN is sent as ASCII with a terminating null in a buffer of PIN.Length + 1
                // bytes, the same layout RegisterCertificate uses.
                ManBlob = new ManagedPointer(PIN.Length + 1, typeof(byte));
                ManBlob.SetContents(Encoding.ASCII.GetBytes(PIN + "\0"));
                bRet = Advapi32.CryptSetProvParam(hCryptProv // hProv
                    , dwProvParam // dwParam
                    , ManBlob.Pointer // pbData
                    , Enumerations.GetParamFlags.NONE // dwFlags
                );
                if (!bRet)
                {
                    Util.ReportLastError(Strings.CSPManager_CreateContext_ErrorCryptSetProvParam);
                }
            }

            // A key pair is generated only when a new container was requested. Open calls use the
            // keys already present.
            if (New)
            {
                // CryptGenKey reads the key length in bits from the upper 16 bits of its flags.
                // For example, 2048 << 16 gives 0x08000000, and 0 leaves the length to the
                // provider. Because KeySize is a non-negative short, at most 32767 << 16 =
                // 0x7FFF0000 is possible, which still fits in an int.
                int dwFlags = KeySize << 16;
                if (UserProtected)
                    dwFlags |= (int)Enumerations.AcquireContextFlags.CRYPT_USER_PROTECTED;

                if (Exportable)
                    dwFlags |= (int)Enumerations.CertStoreFlags.CRYPT_EXPORTABLE;

                int hCryptKey = 0;

                // KeySpec goes in as the algorithm id, and CryptGenKey accepts AT_KEYEXCHANGE and
                // AT_SIGNATURE there to create the pair in that slot of the container.
                bRet = Advapi32.CryptGenKey(hCryptProv, KeySpec, dwFlags, ref hCryptKey);
                if (!bRet)
                {
                    Util.ReportLastError(string.Format(Strings.CSPManager_CreateContext_ErrorCryptGenKey, new Object[] { Container, CSP, dwAcquireContextFlags.ToString(), dwFlags.ToString() }));
                }
                // Only the key handle is destroyed. The generated pair stays in the container and
                // is reachable through hCryptProv.
                Advapi32.CryptDestroyKey(hCryptKey);
            }

            CSPKeyContext objCryptoKey = new CSPKeyContext();
            string strDefaultContainer = null;
            // The name is looked up only for a real key slot with no container name, which covers
            // OpenDefaultKeyContext and the NetSetCSP case. Verify contexts skip it and keep a
            // null container.
            if (KeySpec != 0 && Container == null)
            {
                int dwSize = 0;

                // Get the string length first
                bRet = Advapi32.CryptGetProvParam(hCryptProv // hProv
                    , Enumerations.GetParamTypes.PP_CONTAINER // dwParam
                    , IntPtr.Zero // pbData
                    , ref dwSize // pdwDataLen
                    , Enumerations.GetParamFlags.NONE // dwFlags
                );
                if (!bRet)
                {
                    Util.ReportLastError(Strings.CSPManager_CreateContext_ErrorCryptGetProvParam);
                }
                else
                {
                    ManBlob = new ManagedPointer(dwSize, typeof(byte));
                    bRet = Advapi32.CryptGetProvParam(hCryptProv // hProv
                        , Enumerations.GetParamTypes.PP_CONTAINER // dwParam
                        , ManBlob.Pointer // pbData
                        , ref dwSize // pdwDataLen
                        , Enumerations.GetParamFlags.NONE // dwFlags
                    );
                    if (!bRet)
                    {
                        Util.ReportLastError(Strings.CSPManager_CreateContext_ErrorCryptGetProvParam);
                    }
                    else
                    {
                        // The name is decoded as ASCII and trailing null bytes are trimmed, so the
                        // bytes "abc\0" become "abc".
                        strDefaultContainer = Encoding.ASCII.GetString(ManBlob.GetBytes()).TrimEnd('\0');
                    }
                }
            }

            // The provider handle is passed to the new CSPKeyContext and is not released here. The
            // explicit container name wins, and the name reported by the provider fills in when
            // none was given.
            objCryptoKey.Initialize(hCryptProv, KeySpec, CSP, Container ?? strDefaultContainer, KD);

            return (objCryptoKey);
        }

        private Enumerations.CertificateFlags CertificateFlags(EKeyDomain kd)
        {
            // Maps the key domain to a system-store location. Only kdLocalMachine selects the
            // machine location, and every other value selects the current user.
            return (kd == EKeyDomain.kdLocalMachine ?
                Enumerations.CertificateFlags.CERT_SYSTEM_STORE_LOCAL_MACHINE :
                Enumerations.CertificateFlags.CERT_SYSTEM_STORE_CURRENT_USER
            );
        }

        private void MakeSelfSignedCertificate(
              string sCSP
            , string sContainer
            , EKeySpec eKS
            , EKeyDomain eKD
            , ICrypto crypto
        )
        {
            // Builds a version-1 certificate for the new key, signs it with that key, adds it to
            // the REQUEST system store of the matching location and attaches a CRYPT_KEY_PROV_INFO
            // property pointing at sCSP and sContainer. The store location comes from eKD, so user
            // keys and machine keys end up in different stores.
            Enumerations.CertificateFlags dwStoreFlags = CertificateFlags(eKD);
            ICryptoBlob objPublicBlob = crypto.MyPublicKey;
            // The public key is read from the crypto object and converted by
            // CSPCrypto.ExtractPublicKey. The resulting bytes are then treated as a
            // CERT_PUBLIC_KEY_INFO and copied into SubjectPublicKeyInfo below.
            byte[] PublicBlob = CSPCrypto.ExtractPublicKey(objPublicBlob);
            ManagedStructPointer MansPublicKeyInfo = new ManagedStructPointer(PublicBlob, typeof(Structures.CERT_PUBLIC_KEY_INFO));

            EHashSignAlgorithm eHSAlgorithm = crypto.SignAlgorithm;
            Structures.CRYPT_ALGORITHM_IDENTIFIER SigAlgID = new Structures.CRYPT_ALGORITHM_IDENTIFIER();
            // The crypto object's hash-and-sign algorithm chooses the signature OID, which is used
            // both in the to-be-signed data and in the outer signed structure. All three RSA cases
            // use empty parameters, and any other algorithm throws before anything is encoded.
            switch (eHSAlgorithm)
            {
                case EHashSignAlgorithm.RSA_MD2:
                    SigAlgID.pszObjId = Enumerations.szOID.szOID_RSA_MD2RSA;
                    SigAlgID.Parameters.cbData = 0;
                    SigAlgID.Parameters.pbData = (IntPtr)0;
                    break;
                case EHashSignAlgorithm.RSA_MD5:
                    SigAlgID.pszObjId = Enumerations.szOID.szOID_RSA_MD5RSA;
                    SigAlgID.Parameters.cbData = 0;
                    SigAlgID.Parameters.pbData = (IntPtr)0;
                    break;
                case EHashSignAlgorithm.RSA_SHA1:
                    SigAlgID.pszObjId = Enumerations.szOID.szOID_RSA_SHA1RSA;
                    SigAlgID.Parameters.cbData = 0;
                    SigAlgID.Parameters.pbData = (IntPtr)0;
                    break;
                default:
                    throw new Exception(Strings.CSPManager_MakeSelfSignedCertificate_InvalidAlgorithm);
            }

            // Specifies the Issuer DN (CN is "Pending request")
            byte[] abyName =
            {
                // subject
                0x30, 0x1A,
                0x31, 0x18,
                0x30, 0x16,
                0x06, 0x03, 0x55, 0x04, 0x03, 0x13, 0x0f,
                0x50, 0x65, 0x6e, 0x64, 0x69, 0x6e, 0x67, 0x20,
                0x72, 0x65, 0x71, 0x75, 0x65, 0x73, 0x74,
            };

            // One reading of the current UTC system time as a FILETIME serves as the serial number
            // and as both validity bounds.
            Structures.FILETIME Time = new Structures.FILETIME();
            Kernel32.GetSystemTimeAsFileTime(ref Time);

            // cert info structure
            Structures.CERT_INFO inf = new Structures.CERT_INFO();
            inf.dwVersion = 0; //	CERT_V1;
            // The serial number is the raw 8 bytes of the FILETIME, so certificates created at
            // different instants get different serials.
            inf.SerialNumber.cbData = Marshal.SizeOf(typeof(Structures.FILETIME));
            ManagedStructPointer ManTime = new ManagedStructPointer(Time);
            inf.SerialNumber.pbData = ManTime.Pointer;

            inf.SignatureAlgorithm = SigAlgID;

            ManagedPointer ManName = new ManagedPointer(abyName.Length, typeof(byte));
            ManName.SetContents(abyName);
            // Issuer and Subject point at the same encoded name, which makes the certificate
            // self-issued, matching the self-signature computed below.
            inf.Issuer.pbData = ManName.Pointer;
            inf.Issuer.cbData = ManName.Size;

            // Both bounds take the same instant, so the stated validity period starts and ends at
            // creation time.
            inf.NotBefore = Time;
            inf.NotAfter = Time;

            inf.Subject.pbData = ManName.Pointer;
            inf.Subject.cbData = ManName.Size;
            inf.SubjectPublicKeyInfo = (Structures.CERT_PUBLIC_KEY_INFO)MansPublicKeyInfo.GetStructure();

            // Both unique ids and the extension list are left empty, which fits a version-1
            // certificate.
            inf.IssuerUniqueId.cbData = 0;
            inf.IssuerUniqueId.cUnusedBits = 0; //empty
            inf.IssuerUniqueId.pbData = (IntPtr)0;

            inf.SubjectUniqueId.cbData = 0;
            inf.SubjectUniqueId.cUnusedBits = 0; //empty
            inf.SubjectUniqueId.pbData = (IntPtr)0;

            inf.cExtension = 0;
            inf.rgExtension = (IntPtr)0;

            ManagedPointer ManPSC = null; //encoded info
            int size = 0;
            ManagedStructPointer ManInf = new ManagedStructPointer(inf);
            // Two-call encode of the X509_CERT_TO_BE_SIGNED structure: the call with a null output
            // buffer only returns the needed size, and the second call below writes the DER bytes.
            bool bRet = Crypt32.CryptEncodeObject(
                (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
                , (int)Enumerations.CertStructType.X509_CERT_TO_BE_SIGNED // lpszStructType
                , ManInf.Pointer // pvStructInfo
                , IntPtr.Zero // pbEncoded
                , ref size // pcbEncoded
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCryptEncodeCertificate);
            }
            ManPSC = new ManagedPointer(size, typeof(byte));

            bRet = Crypt32.CryptEncodeObject(
              (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
              , (int)Enumerations.CertStructType.X509_CERT_TO_BE_SIGNED // lpszStructType
              , ManInf.Pointer // pvStructInfo
              , ManPSC.Pointer // pbEncoded
              , ref size // pcbEncoded
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCryptEncodeCertificate);
            }
            // The second encode can report fewer bytes than the sizing call. Setting Size to that
            // count keeps any unused tail out of GetBytes and out of the signed structure.
            ManPSC.Size = size;

            byte[] abySig = null;
            // The signature is computed over exactly the DER to-be-signed bytes, which are the
            // same bytes referenced by SCI.ToBeSigned below.
            ICryptoBlob objBlob = CryptoBlob.CreateObject(ManPSC.GetBytes());
            objBlob = crypto.Sign(objBlob);
            abySig = objBlob.ByteArray;
            // The signature's byte order is reversed in place before it is stored in the signed
            // structure.
            Util.ByteArrayReverse(abySig);

            // Encode the signed Certificate
            Structures.CERT_SIGNED_CONTENT_INFO SCI = new Structures.CERT_SIGNED_CONTENT_INFO();
            // The outer structure carries the to-be-signed bytes, the same algorithm identifier
            // and the signature. cUnusedBits is 0 because the signature is a whole number of
            // bytes.
            SCI.ToBeSigned.cbData = ManPSC.Size;
            SCI.ToBeSigned.pbData = ManPSC.Pointer;
            SCI.SignatureAlgorithm = SigAlgID;
            SCI.Signature.cbData = abySig.Length;
            ManagedPointer ManBlob = new ManagedPointer(abySig.Length, typeof(byte));
            ManBlob.SetContents(abySig);
            SCI.Signature.pbData = ManBlob.Pointer;
            SCI.Signature.cUnusedBits = 0;

            ManagedPointer ManPEC = null; //encoded info
            size = 0;
            ManagedStructPointer ManSCI = new ManagedStructPointer(SCI);
            // Same two-call pattern, this time encoding the complete signed certificate as
            // X509_CERT.
            bRet = Crypt32.CryptEncodeObject(
              (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
              , (int)Enumerations.CertStructType.X509_CERT // lpszStructType
              , ManSCI.Pointer // pvStructInfo
              , IntPtr.Zero // pbEncoded
              , ref size // pcbEncoded
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCryptEncodeCertificateAfterSign);
            }
            ManPEC = new ManagedPointer(size, typeof(byte));

            bRet = Crypt32.CryptEncodeObject(
                (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
                , (int)Enumerations.CertStructType.X509_CERT // lpszStructType
                , ManSCI.Pointer // pvStructInfo
                , ManPEC.Pointer // pbEncoded
                , ref size // pcbEncoded
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCryptEncodeCertificateAfterSign);
            }

            // Trimmed to the length actually written, because this size is also the cbCertEncoded
            // passed to the store below.
            ManPEC.Size = size;

            IntPtr hStore = IntPtr.Zero;
            // The store name is passed as a UTF-16 string with an explicit terminating null, for
            // the same reason as the "MY" store in RegisterCertificate.
            byte[] Name = Encoding.Unicode.GetBytes("REQUEST\0");
            ManagedPointer ManName2 = new ManagedPointer(Name.Length, typeof(byte));
            ManName2.SetContents(Name);

            // The store location comes from CertificateFlags(eKD), so a machine key's certificate
            // lands in the machine REQUEST store and a user key's in the user one.
            hStore = Crypt32.CertOpenStore(
                (int)Enumerations.CertStoreProvider.CERT_STORE_PROV_SYSTEM, // lpszStoreProvider
                0, // dwEncodingType
                0, // dwFlags
                (int)dwStoreFlags, // dwFlags
                ManName2.Pointer // szSubSystemProtocol
            );
            if (hStore == IntPtr.Zero)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCertOpenStore);
            }

            // A one-pointer slot that CertAddEncodedCertificateToStore fills with the context of
            // the certificate as stored. The key link below is set on that context so it reaches
            // the store entry.
            ManagedPointer pCert = new ManagedPointer(1, typeof(IntPtr));
            bool bSuccess = Crypt32.CertAddEncodedCertificateToStore(
                hStore//hCertStore
                , (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
                , ManPEC.Pointer // pbCertEncoded
                , ManPEC.Size // cbCertEncoded
                , (int)Enumerations.CertStoreAddDisposition.CERT_STORE_ADD_REPLACE_EXISTING // dwAddDisposition
                , pCert.Pointer // ppCertContext
            );
            if (!bSuccess)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCertAddEncodedCertificateToStore);
            }

            // CRYPT_MACHINE_KEYSET in the provider info records that the container is
            // machine-wide, so later lookups through the certificate open the right keyset.
            int dwKeySetFlags = 0;
            if (eKD == EKeyDomain.kdLocalMachine)
            {
                dwKeySetFlags |= (int)Enumerations.KeySetFlags.CRYPT_MACHINE_KEYSET;
            }

            Structures.CRYPT_KEY_PROV_INFO KeyInfo;
            KeyInfo.pwszProvName = sCSP;
            KeyInfo.pwszContainerName = sContainer;
            KeyInfo.dwProvType = (int)PROVIDER_TYPE;
            KeyInfo.dwFlags = dwKeySetFlags;
            KeyInfo.cProvParam = 0;
            KeyInfo.rgProvParam = (IntPtr)0;
            // The key spec matches the slot the key was generated in, so the certificate leads to
            // the correct key pair in the container.
            KeyInfo.dwKeySpec = (int)eKS;
            ManagedStructPointer ManKeyInfo = new ManagedStructPointer(KeyInfo);

            // Reads the context pointer written into the slot by the add call.
            IntPtr pCertProvInfo = Marshal.ReadIntPtr(pCert.Pointer);
            Structures.CERT_CONTEXT CertProvContext =
                (Structures.CERT_CONTEXT)Marshal.PtrToStructure(pCertProvInfo, typeof(Structures.CERT_CONTEXT));

            // Attaches CERT_KEY_PROV_INFO_PROP_ID to the stored context, so the certificate in the
            // REQUEST store is linked to sCSP and sContainer.
            bSuccess = Crypt32.CertSetCertificateContextProperty(
                  pCertProvInfo
                , (int)Enumerations.CertPropId.CERT_KEY_PROV_INFO_PROP_ID // dwPropId
                , (int)Enumerations.CertSetPropertyDWFlags.NONE // dwFlags
                , ManKeyInfo.Pointer // pvData
            );
            if (!bSuccess)
            {
                Util.ReportLastError(Strings.CSPManager_MakeSelfSignedCertificate_ErrorCertSetCertificateContextProperty);
            }
        }

        private static byte[] GenRandom(int nSize)
        {
            // Fills nSize bytes from CryptGenRandom through a verify context on the default
            // PROV_RSA_FULL provider. Both failure paths report the error and return null, and the
            // context is released on the generation-failure path and on success.
            int hProv = 0;
            bool bRet = Advapi32.CryptAcquireContext(
                ref hProv
                , null
                , null
                , Enumerations.ProviderType.PROV_RSA_FULL
                , (uint)Enumerations.AcquireContextFlags.CRYPT_VERIFYCONTEXT
            );
            if (bRet == false)
            {
                Util.ReportLastError(Strings.CSPManager_GenRandom_ErrorCryptAcquireContext);
                return null;
            }

            // The buffer is filled in place by CryptGenRandom, and GetBytes copies it into the
            // array that is returned.
            ManagedPointer BData = new ManagedPointer(nSize, typeof(byte));

            bRet = Advapi32.CryptGenRandom(hProv // hProv
                , nSize
                , BData.Pointer
            );
            if (bRet == false)
            {
                Util.ReportLastError(Strings.CSPManager_GenRandom_ErrorCryptGenRandom);
                Advapi32.CryptReleaseContext(hProv);
                return null;
            }

            Advapi32.CryptReleaseContext(hProv);
            return (BData.GetBytes());
        }

        private static bool FindPublicKeyInStore(IntPtr pPubKeyInfo, int dwCertFlags, string sStoreName, out byte[] provInfo)
        {
            // Opens the named system store read-only at the location given by dwCertFlags and
            // looks for a certificate whose public key matches the CERT_PUBLIC_KEY_INFO at
            // pPubKeyInfo. It returns false with provInfo null when nothing matches, and otherwise
            // returns true with the raw CERT_KEY_PROV_INFO property bytes.
            provInfo = null;
            byte[] Name = Encoding.Unicode.GetBytes(sStoreName + "\0");
            ManagedPointer ManName = new ManagedPointer(Name.Length, typeof(byte));
            ManName.SetContents(Name);

            // CERT_STORE_READONLY_FLAG is added to the caller's location flags because the store
            // is only searched.
            IntPtr hStore = Crypt32.CertOpenStore(
                (int)Enumerations.CertStoreProvider.CERT_STORE_PROV_SYSTEM // lpszStoreProvider
                , 0 // dwEncodingType
                , 0 // dwFlags
                , dwCertFlags | (int)Enumerations.CertificateFlags.CERT_STORE_READONLY_FLAG // dwFlags
                , ManName.Pointer // szSubSystemProtocol
            );
            if (hStore == IntPtr.Zero)
            {
                Util.ReportLastError(Strings.CSPManager_FindPublicKeyInStore_ErrorCertOpenStore);
            }

            // A zero previous-context pointer starts the search at the beginning of the store, so
            // only the first match is examined.
            IntPtr pCert = Crypt32.CertFindCertificateInStore(
                hStore // hCertStore
                , (int)Enumerations.CertificateEncodingType.PKCS_7_OR_X509_ASN_ENCODING // dwCertEncodingType
                , 0 // dwFindFlags
                , (int)Enumerations.CertificateFindType.CERT_FIND_PUBLIC_KEY // dwFindType
                , pPubKeyInfo // pvFindPara
                , (IntPtr)0 // pPrevCertContext
            );
            string Description = Util.GetWin32ErrorMessage();
            if (pCert == IntPtr.Zero)
                return (false);

            int cbData = 0;
            // Two-call property read: the null-buffer call returns the property size in cbData,
            // and the second call copies the data.
            bool bRet = Crypt32.CertGetCertificateContextProperty(
                pCert // pCertContext
                , (int)Enumerations.CertPropId.CERT_KEY_PROV_INFO_PROP_ID// dwPropId
                , IntPtr.Zero // pvData
                , ref cbData // pcbData
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_FindPublicKeyInStore_ErrorCertGetCertificateContextProperty);
            }
            ManagedPointer ManData = new ManagedPointer(cbData, typeof(byte));

            bRet = Crypt32.CertGetCertificateContextProperty(
              pCert // pCertContext
              , (int)Enumerations.CertPropId.CERT_KEY_PROV_INFO_PROP_ID // dwPropId
              , ManData.Pointer // pvData
              , ref cbData // pcbData
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_FindPublicKeyInStore_ErrorCertGetCertificateContextProperty);
            }
            // The size reported by the second call becomes the buffer size, so provInfo holds
            // exactly the property bytes.
            ManData.Size = cbData;
            provInfo = ManData.GetBytes();
            return (true);
        }

        private static void SetProviderCertificate(IntPtr pProvInfo, IntPtr pbyCert)
        {
            // Reads a CRYPT_KEY_PROV_INFO from unmanaged memory, reopens the container it names
            // and stores the certificate at pbyCert on that container's key through
            // KP_CERTIFICATE.
            Structures.CRYPT_KEY_PROV_INFO stProvInfo =
                (Structures.CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pProvInfo, typeof(Structures.CRYPT_KEY_PROV_INFO));
            string strProvider = stProvInfo.pwszProvName;
            string strContainer = stProvInfo.pwszContainerName;

            int hProv = 0;
            // The stored dwFlags are reused as the acquire flags, so a machine keyset recorded in
            // the provider info is reopened as a machine keyset.
            bool bRet = Advapi32.CryptAcquireContext(
                ref hProv
                , strContainer
                , strProvider
                , Enumerations.ProviderType.PROV_RSA_FULL
                , (uint)stProvInfo.dwFlags
            );
            if (!bRet)
            {
                Util.ReportLastError(string.Format(Strings.CSPManager_SetProviderCertificate_ErrorCryptAcquireContext, strContainer, strProvider, stProvInfo.dwFlags));
            }

            int hKey = 0;
            // The key slot also comes from the provider info, so the certificate is written to the
            // same key pair it describes.
            bRet = Advapi32.CryptGetUserKey(
                hProv
                , stProvInfo.dwKeySpec
                , ref hKey
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_SetProviderCertificate_ErrorCryptGetUserKey);
            }

            // KP_CERTIFICATE writes the encoded certificate into the provider's storage for that
            // key. This is the value RegisterCertificate later reads back with CryptGetKeyParam.
            bRet = Advapi32.CryptSetKeyParam(
                hKey
                , Enumerations.KeyParamQuery.KP_CERTIFICATE
                , pbyCert
                , 0
            );
            if (!bRet)
            {
                Util.ReportLastError(Strings.CSPManager_SetProviderCertificate_ErrorCryptSetKeyParam);
            }
        }

        private CSPKeyContext CreateCustomContext(
              string sCSP
            , string sContainer
            , EKeyDomain eKD
            , int dwKeySpec
            , bool bSilent
            , bool bExportable
            , bool bUserProtected
            , short hKeySize
            , string bstrPIN)
        {
            // Creates a key pair in a new container, choosing its way of opening the provider from
            // whether a silent acquire of the default container works. As in CreateContext, a
            // negative size is rejected because it is shifted into the upper 16 bits of the
            // CryptGenKey flags.
            if (hKeySize < 0)
                throw new ArgumentException(Strings.CSPManager_CreateCustomContext_InvalidKeySize, "KeySize");

            // These flags are built the same way as in CreateContext but are only formatted into
            // the CryptGenKey error message below. The acquire calls pass their own flags.
            uint dwAcquireContextFlags = 0;
            if (eKD == EKeyDomain.kdLocalMachine)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET;

            if (dwKeySpec == 0)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_VERIFYCONTEXT;

            if (bSilent)
                dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_SILENT;

            // Always a new key pair container
            dwAcquireContextFlags |= (uint)Enumerations.AcquireContextFlags.CRYPT_NEWKEYSET;

            int hProv = 0;
            // The first attempt opens the provider's default container silently. Whether it
            // succeeds decides which of the two branches below runs.
            bool bRet = Advapi32.CryptAcquireContext(
                ref hProv
                , null
                , sCSP
                , Enumerations.ProviderType.PROV_RSA_FULL
                , (uint)Enumerations.AcquireContextFlags.CRYPT_SILENT
            );
            if (!bRet)
            {
                int nError = Marshal.GetLastWin32Error();
                // NTE_BAD_KEYSET means the provider has no usable default container, and that case
                // goes on quietly. Any other code is reported with the provider, the flag and the
                // numeric error.
                if ((uint)nError != (uint)Enumerations.Win32ErrorCode.NTE_BAD_KEYSET)
                {
                    Util.ReportLastError(
                        string.Format(
                            Strings.CSPManager_CreateCustomContext_ErrorCryptAcquireContext_First,
                            sCSP,
                            "null",
                            Enumerations.AcquireContextFlags.CRYPT_SILENT,
                            nError
                        )
                    );
                }

                // With no default container, a silent verify context is opened instead so the PIN
                // can be set before the named container is acquired.
                bRet = Advapi32.CryptAcquireContext(
                    ref hProv
                    , null
                    , sCSP
                    , Enumerations.ProviderType.PROV_RSA_FULL
                    , (uint)Enumerations.AcquireContextFlags.CRYPT_VERIFYCONTEXT | (uint)Enumerations.AcquireContextFlags.CRYPT_SILENT
                );
                if (!bRet)
                {
                    Util.ReportLastError(
                        string.Format(
                            Strings.CSPManager_CreateCustomContext_ErrorCryptAcquireContext_Second,
                            sCSP,
                            "null",
                            Enumerations.AcquireContextFlags.CRYPT_SILENT
                        )
                    );
                }


                // The PIN slot is chosen from dwKeySpec as in CreateContext. Here the PIN is sent
                // with a terminating null in a buffer of length + 1 bytes.
                if (bstrPIN != null && bstrPIN.Length > 0)
                {
                    Enumerations.GetParamTypes dwProvParam;
                    switch ((Enumerations.KeySpec)dwKeySpec)
                    {
                        case Enumerations.KeySpec.AT_KEYEXCHANGE:
                            dwProvParam = Enumerations.GetParamTypes.PP_KEYEXCHANGE_PIN;
                            break;
                        case Enumerations.KeySpec.AT_SIGNATURE:
                            dwProvParam = Enumerations.GetParamTypes.PP_SIGNATURE_PIN;
                            break;
                        default:
                            throw new ArgumentException(Strings.CSPManager_CreateCustomContext_InvalidKeySpec + dwKeySpec.ToString(), "KeySpec");
                    }

                    ManagedPointer ManPin = new ManagedPointer(bstrPIN.Length + 1, typeof(byte));
                    ManPin.SetContents(Encoding.ASCII.GetBytes(bstrPIN + "\0"));

                    bRet = Advapi32.CryptSetProvParam(
                        hProv // hProv
                        , dwProvParam // dwParam
                        , ManPin.Pointer // pbData
                        , Enumerations.GetParamFlags.NONE // dwFlags
                    );
                    if (!bRet)
                    {
                        Util.ReportLastError(Strings.CSPManager_CreateCustomContext_ErrorCryptSetProvParam);
                    }
                }

                int hContext = 0;

                // The named container is acquired into a second handle so the temporary handle
                // stays valid until the swap below.
                bRet = Advapi32.CryptAcquireContext(
                    ref hContext
                    , sContainer
                    , sCSP
                    , Enumerations.ProviderType.PROV_RSA_FULL
                    , (uint)dwKeySpec
                );
                if (!bRet)
                {
                    Util.ReportLastError(
                        string.Format(
                            Strings.CSPManager_CreateCustomContext_ErrorCryptAcquireContext_Second,
                            sCSP,
                            "null",
                            Enumerations.AcquireContextFlags.CRYPT_SILENT
                        )
                    );
                }

                // The temporary handle is released and the container handle takes its place, so
                // the key generation below works on sContainer.
                Advapi32.CryptReleaseContext(hProv);
                hProv = hContext;
            }
            else
            {
                // When the default container could be opened, the named container is acquired into
                // hProv directly, and the PIN, if any, is set on that handle.
                bRet = Advapi32.CryptAcquireContext(
                    ref hProv
                    , sContainer
                    , sCSP
                    , Enumerations.ProviderType.PROV_RSA_FULL
                    , (uint)dwKeySpec
                );
                if (!bRet)
                {
                    Util.ReportLastError(
                        string.Format(
                            Strings.CSPManager_CreateCustomContext_ErrorCryptAcquireContext_Second,
                            sCSP,
                            "null",
                            Enumerations.AcquireContextFlags.CRYPT_SILENT
                        )
                    );
                }

                if (bstrPIN != null && bstrPIN.Length > 0)
                {
                    Enumerations.GetParamTypes dwProvParam;
                    switch ((Enumerations.KeySpec)dwKeySpec)
                    {
                        case Enumerations.KeySpec.AT_KEYEXCHANGE:
                            dwProvParam = Enumerations.GetParamTypes.PP_KEYEXCHANGE_PIN;
                            break;
                        case Enumerations.KeySpec.AT_SIGNATURE:
                            dwProvParam = Enumerations.GetParamTypes.PP_SIGNATURE_PIN;
                            break;
                        default:
                            throw new ArgumentException(Strings.CSPManager_CreateCustomContext_InvalidKeySpec + dwKeySpec.ToString(), "KeySpec");
                    }
                    ManagedPointer ManPin = new ManagedPointer(bstrPIN.Length, typeof(byte));
                    ManPin.SetContents(Encoding.ASCII.GetBytes(bstrPIN));

                    bRet = Advapi32.CryptSetProvParam(
                        hProv // hProv
                        , dwProvParam // dwParam
                        , ManPin.Pointer // pbData
                        , Enumerations.GetParamFlags.NONE // dwFlags
                    );
                    if (!bRet)
                    {
                        Util.ReportLastError(Strings.CSPManager_CreateCustomContext_ErrorCryptSetProvParam);
                    }
                }
            }

            // if we get to this point, we have to have a good key container name and
            // provider so we create a key pair
            int dwFlags = hKeySize << 16;
            // Same flag layout as CreateContext: key length in the upper 16 bits, so 1024 becomes
            // 0x04000000, with the user-protected and exportable bits added on request.
            if (bUserProtected)
                dwFlags |= (int)Enumerations.AcquireContextFlags.CRYPT_USER_PROTECTED;

            if (bExportable)
                dwFlags |= (int)Enumerations.CertStoreFlags.CRYPT_EXPORTABLE;

            int hCryptKey = 0;
            // dwKeySpec goes in as the algorithm id, so the pair is created in the AT_KEYEXCHANGE
            // or AT_SIGNATURE slot of the container behind hProv.
            bRet = Advapi32.CryptGenKey(
                  hProv
                , dwKeySpec
                , dwFlags
                , ref hCryptKey
            );
            if (!bRet)
            {
                Util.ReportLastError(
                    string.Format(
                          Strings.CSPManager_CreateCustomContext_ErrorCryptGenKey
                        , sContainer
                        , sCSP
                        , dwAcquireContextFlags.ToString()
                        , dwFlags.ToString()
                    )
                );
            }
            // Only the key handle is freed. The pair stays in the container reached through hProv.
            Advapi32.CryptDestroyKey(hCryptKey);


            CSPKeyContext objCryptoKey = new CSPKeyContext();

            string strDefaultContainer = null;
            // As in CreateContext, the provider's container name is read only for a real key slot
            // with no explicit container name.
            if (dwKeySpec != 0 && sContainer == null)
            {
                int dwSize = 0;
                bRet = Advapi32.CryptGetProvParam(hProv
                    , Enumerations.GetParamTypes.PP_CONTAINER
                    , IntPtr.Zero
                    , ref dwSize
                    , Enumerations.GetParamFlags.NONE
                );
                if (!bRet)
                {
                    Util.ReportLastError(Strings.CSPManager_CreateCustomContext_ErrorCryptGetProvParam);
                }
                else
                {
                    ManagedPointer ManBlob = new ManagedPointer(dwSize, typeof(byte));
                    bRet = Advapi32.CryptGetProvParam(
                        hProv
                        , Enumerations.GetParamTypes.PP_CONTAINER
                        , ManBlob.Pointer
                        , ref dwSize
                        , Enumerations.GetParamFlags.NONE
                    );
                    if (!bRet)
                    {
                        Util.ReportLastError(Strings.CSPManager_CreateContext_ErrorCryptGetProvParam);
                    }
                    else
                    {
                        strDefaultContainer = Encoding.ASCII.GetString(ManBlob.GetBytes());
                    }
                }
            }

            // The provider handle is passed to the CSPKeyContext and not released here, and the
            // context is given sContainer as its container name.
            objCryptoKey.Initialize(hProv, dwKeySpec, sCSP, sContainer, eKD);

            return (objCryptoKey);
        }
        #endregion Helpers
    }
}
