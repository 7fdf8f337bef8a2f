/*
 * Reads certificates and label objects from a smart card through a PKCS#11 library that is chosen
 * from the card's ATR. OpenSession maps the ATR to a card type and sets SmartCardLibrary, which
 * loads the shared static _lib. It then finds the slot whose description matches the reader name
 * and opens a fresh session there. ListCertificates and CaperFormatted both start with
 * OpenSession, run a find-objects search, and close the session before returning or throwing their
 * own errors. The remaining helpers read an ATR through WinSCard, pick a certificate from XML
 * KeyInfo, hex-format bytes and build Win32 error text.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Reflection;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
    public abstract class Util
    {
        public const int ENCODING = 65537;

        #region Public Properties

        /// <summary>
        /// The library name and loaded library are static, so every caller shares them. _lib stays
        /// null until a card's library name is set, and OpenSession throws while it is null.
        /// </summary>
        private static string _smartCardLibrary = string.Empty;
        private static PKCS11Lib _lib = null;

        internal static string SmartCardLibrary
        {
            get
            {
                return _smartCardLibrary;
            }
            set
            {
                // The library is reloaded only when the name changes, so repeated sessions on the
                // same card type reuse the loaded _lib. A null value compares as unequal and is
                // passed to GetLibrary.
                if (_smartCardLibrary.CompareTo(value) != 0)
                {
                    _smartCardLibrary = value;
                    // If GetLibrary returns null, _lib stays null and the next check in
                    // OpenSession reports that no library is available.
                    _lib = PKCS11Template.GetLibrary(_smartCardLibrary);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns every X.509 certificate object on the card whose value parses as a certificate.
        /// An empty collection comes back when no objects match.
        /// </summary>
        public static X509Certificate2Collection ListCertificates(string reader, byte[] atr)
        {
            if (string.IsNullOrEmpty(reader)) throw new ArgumentNullException("reader");

            uint session = OpenSession(reader, atr);
            // A zero session handle is rejected as invalid.
            if (session == 0)
                throw new Exception(Strings.Util_ListCertificates_InvalidSession);

            X509Certificate2Collection certificates = new X509Certificate2Collection();
            X509Certificate2 certificate = null;
            Structures.CK_ATTRIBUTE[] cka

                = new Structures.CK_ATTRIBUTE[1];
            // CKA_CERTIFICATE_TYPE = CKC_X_509
            cka[0] = Structures.CreateAttribute(PKCS11Constants.CKA_CERTIFICATE_TYPE, new int[] { 0 });
            // The search started here stays open on the session until C_FindObjectsFinal is
            // called, which the code does before the final close.
            int ret = _lib.C_FindObjectsInit(session, cka, (uint)cka.Length);
            if (ret != Constants.CKR_OK)
            {
                _lib.C_CloseSession(session);
                throw new Exception(Strings.Util_ListCertificates_ExceptionFindObjectsInit);
            }

            uint objectRef = 0;
            uint realObjectCount = 0;

            // Handles are fetched one per call. realObjectCount drops to 0 when the search is
            // exhausted, and that ends the loop.
            ret = _lib.C_FindObjects(session, ref objectRef, 1, ref realObjectCount);
            if (ret != Constants.CKR_OK)
            {
                _lib.C_CloseSession(session);
                throw new Exception(Strings.Util_ListCertificates_ExceptionFindObjects);
            }

            while (ret == Constants.CKR_OK && realObjectCount != 0)
            {
                Structures.CK_ATTRIBUTE valueAttribute;
                valueAttribute = Structures.CreateAttribute(Constants.CKA_VALUE);

                // The first call passes no buffer, so the library only reports the value length in
                // ulValueLen. The second call fills the buffer that was allocated from that
                // length. For a 1200-byte certificate, the first call reports 1200 and the second
                // copies 1200 bytes.
                ret = _lib.C_GetAttributeValue(session, objectRef, ref valueAttribute, 1);
                if (ret != Constants.CKR_OK || valueAttribute.ulValueLen == Constants.CK_UNAVAILABLE_INFORMATION)
                {
                    // An invalid attribute stops the whole enumeration, not just this object. The
                    // search is still finalized after the loop, and the certificates found so far
                    // are returned.
                    if (ret == Constants.CKR_ATTRIBUTE_TYPE_INVALID || ret == Constants.CKR_ATTRIBUTE_VALUE_INVALID)
                    {
                        break;
                    }
                    _lib.C_CloseSession(session);
                    throw new Exception(Strings.Util_ListCertificates_ExceptionGetAttributeValue);
                }

                int size = (int)valueAttribute.ulValueLen;
                ManagedPointer polje = new ManagedPointer(size, typeof(Byte));
                // The buffer holds exactly size bytes and is handed to the library through its
                // Pointer for the second call.
                valueAttribute.pValue = polje.Pointer;

                ret = _lib.C_GetAttributeValue(session, objectRef, ref valueAttribute, 1);
                if (ret != Constants.CKR_OK || valueAttribute.ulValueLen == Constants.CK_UNAVAILABLE_INFORMATION)
                {
                    _lib.C_CloseSession(session);
                    throw new Exception(Strings.Util_ListCertificates_ExceptionGetAttributeValue);
                }

                certificate = null;
                try { 
                    // Values that do not parse leave certificate null, so such objects are dropped
                    // instead of aborting the listing.
                    certificate = new X509Certificate2(polje.GetBytes());
                }
                catch { }

                if (certificate != null)
                    certificates.Add(certificate);

                ret = _lib.C_FindObjects(session, ref objectRef, 1, ref realObjectCount);
                if (ret != Constants.CKR_OK)
                {
                    // The search is finalized before the session is closed. The return code of
                    // that call is overwritten and not checked.
                    ret = _lib.C_FindObjectsFinal(session);
                    _lib.C_CloseSession(session);
                    throw new Exception(Strings.Util_ListCertificates_ExceptionFindObjects);
                }
            }

            ret = _lib.C_FindObjectsFinal(session);
            if (ret != Constants.CKR_OK)
            {
                _lib.C_CloseSession(session);
                throw new Exception(Strings.Util_ListCertificates_ExceptionFindObjectsFinal);
            }

            _lib.C_CloseSession(session);
            return certificates;
        }

        /// <summary>
        /// Is card Caper Card formatted
        /// </summary>
        public static bool CaperFormatted(string reader, byte[] atr)
        {
            if (string.IsNullOrEmpty(reader)) throw new ArgumentNullException("Reader");

            System.Diagnostics.Trace.WriteLine("Ovo je CaperFormatted");

            uint session = OpenSession(reader, atr);
            if (session == 0)
                throw new Exception(Strings.Util_CaperFormatted_InvalidSession);

            uint objectRef = 0;

            string CaperCardPrivateKeyFlag = "dp";

            Structures.CK_ATTRIBUTE[] cka = new Structures.CK_ATTRIBUTE[1];
            cka[0] = Structures.CreateAttribute(Constants.CKA_LABEL, CaperCardPrivateKeyFlag, Encoding.ASCII); // Sets CaperCardPrivaKeyFlag as the value which should be found.

            int ret = _lib.C_FindObjectsInit(session, cka, (uint)cka.Length);
            if (ret != Constants.CKR_OK)
            {
                _lib.C_CloseSession(session);
                throw new Exception(Strings.Util_CaperFormatted_ExceptionFindObjectsInit);
            }

            bool search_result = false;
            uint realObjectCount = 0;

            ret = _lib.C_FindObjects(session, ref objectRef, 1, ref realObjectCount);
            // Only one handle is requested, so the count is 0 or 1 and a single match is enough.
            if (ret == Constants.CKR_OK && realObjectCount == 1) // If sough found
                search_result = true;

            // The search is finalized only when the find call succeeded; otherwise the session is
            // closed and an exception is thrown.
            if (ret == Constants.CKR_OK)
            {
                ret = _lib.C_FindObjectsFinal(session);
                if (ret != Constants.CKR_OK)
                {
                    _lib.C_CloseSession(session);
                    throw new Exception(Strings.Util_CaperFormatted_ExceptionFindObjectsFinal);
                }
            }
            else
            {
                _lib.C_CloseSession(session);
                throw new Exception(Strings.Util_CaperFormatted_ExceptionFindObjects);
            }

            // The return code from closing is not checked, so the search result is returned even
            // if the close fails.
            ret = _lib.C_CloseSession(session);

            return search_result;
        }

        /// <summary>
        /// Returns null for any failure, including a null string, invalid base64 or bytes that are
        /// not a certificate.
        /// </summary>
        internal static X509Certificate2 CreateCertificate(string base64Cert)
        {
            X509Certificate2 ret = null;
            try
            {
                ret = new X509Certificate2(Convert.FromBase64String(base64Cert));
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Returns an open session handle for the slot whose name matches the reader. An unknown
        /// ATR throws SmartCardException before the try block, so that type reaches the caller
        /// intact.
        /// </summary>
        private static uint OpenSession(string reader, byte[] atr)
        {
            if (string.IsNullOrEmpty(reader)) throw new ArgumentNullException("Reader");

            if (atr == null)
            {
                throw new Exception(Strings.Util_OpenSession_NoAtr);
            }

            CardRecognizer recognizer = new CardRecognizer();
            IKnownSmartCards scCard = recognizer.ResolveCardType(atr);
            if (scCard == null)
            {
                throw new SmartCardException(Strings.Util_OpenSession_ErrorResolveCardType + " ATR:" + HexString(atr), SCErrors.UnknownATR);
            }
            // Setting this property may replace the shared _lib, which every later call uses.
            SmartCardLibrary = scCard.SmartCardLibrary;
            if (_lib == null)
            {
                throw new Exception(Strings.Util_OpenSession_NoLibrary);
            }
            try
            {
                uint slotCount = 0;
                string name = null;
                int ret = 0;

                // The loop body runs at most once, because each path returns, throws or breaks. A
                // break leads to the generic library error that carries the last return code.
                while (true)
                {
                    // The first call passes a null buffer and only fills slotCount. The second
                    // call copies that many slot IDs into ptrSlot.
                    ret = _lib.C_GetSlotList(PKCS11Constants.CK_FALSE, IntPtr.Zero, ref slotCount);

                    if (ret != Constants.CKR_OK)
                        break;

                    ManagedPointer ptrSlot = new ManagedPointer((int)slotCount, typeof(Int32));

                    ret = _lib.C_GetSlotList(PKCS11Constants.CK_FALSE, ptrSlot.Pointer, ref slotCount);

                    Debug.WriteLine(string.Format(Strings.Util_OpenSession_RVGetSlotList_Second, slotCount.ToString()));

                    if (ret != Constants.CKR_OK)
                        break;

                    int[] slots = new int[slotCount];

                    Marshal.Copy(ptrSlot.Pointer, slots, 0, (int)slotCount);

                    uint index = 0;
                    Structures.CK_SLOT_INFO slotInfo;

                    // A slot matches on an equal name, or when either name contains the other. For
                    // example, reader "Reader A 0" matches slot "Reader A". A slot with an empty
                    // description matches any reader, because every string contains the empty
                    // string.
                    for (; index < slotCount; index++)
                    {
                        slotInfo = new Structures.CK_SLOT_INFO();

                        ret = _lib.C_GetSlotInfo((uint)slots[index], ref slotInfo);

                        if (ret != Constants.CKR_OK)
                            break;

                        name = GetReaderName(ref slotInfo);

                        if (reader == name)
                            break;

                        if (reader.Contains(name) || name.Contains(reader))
                            break;
                    }

                    // A failed C_GetSlotInfo leaves index below slotCount, so this check must come
                    // before the not-found test.
                    if (ret != Constants.CKR_OK)
                        break;

                    if (index == slotCount)
                    {
                        // reader with matching name is not found
                        throw new Exception(Strings.Util_OpenSession_ErrorGetSlotInfo);
                    }

                    try
                    {
                        // Every existing session on the slot is closed first, including sessions
                        // opened elsewhere in the process. Failures here are ignored.
                        ret = _lib.C_CloseAllSessions((uint)slots[index]);
                    }

                    catch { }

                    // Waits 200 ms between closing the old sessions and opening the new one.
                    System.Threading.Thread.Sleep(200);

                    uint sessHnd = 0;

                    // The session is opened without the read-write flag and without a notify
                    // callback.
                    ret = _lib.C_OpenSession((uint)slots[index], Constants.CKF_SERIAL_SESSION, System.IntPtr.Zero, 0, ref sessHnd);
                    if (ret != Constants.CKR_OK)
                    {
                        throw new Exception(Strings.Util_OpenSession_ErrorOpenSession);
                    }

                    return sessHnd;
                }

                throw new Exception(string.Format(Strings.Util_OpenSession_ErrorSmartCardLibrary, ret.ToString()));
            }
            catch (Exception ex)
            {
                // Every exception thrown inside the try is replaced by a plain Exception that
                // keeps only the message, so the original type and stack trace are lost.
                throw new Exception(ex.Message);
            }
        }

        //helper function that gets reader name from CK_SLOT_INFO
        private static string GetReaderName(ref Structures.CK_SLOT_INFO info)
        {
            // PKCS#11 pads slot descriptions with blanks to a fixed length, so trailing spaces are
            // removed before names are compared.
            string Reader = Encoding.UTF8.GetString(info.slotDescription);
            return Reader.TrimEnd(' ');
        }

        private static byte[] ReadATR(string reader)
        {
            // Returns null when the reader is null or when connecting fails.
            byte[] atr = null;
            if (reader != null)
            {
                IntPtr hCardContext = IntPtr.Zero;
                IntPtr hCard = IntPtr.Zero;
                uint retVal = 0;

                retVal = Winscard.SCardEstablishContext(Winscard.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hCardContext);
                if (retVal != Winscard.SCARD_S_SUCCESS)
                {
                    return atr;
                }
                reader += '\0';
                uint dwActiveProtocol = 0;
                retVal = Winscard.SCardConnect(hCardContext, reader, Winscard.SCARD_SHARE.SCARD_SHARE_SHARED,
                    Winscard.SCARD_PROTOCOL.SCARD_PROTOCOL_T0 | Winscard.SCARD_PROTOCOL.SCARD_PROTOCOL_T1, out hCard, out dwActiveProtocol);

                if (retVal != Winscard.SCARD_S_SUCCESS)
                    return atr;

                uint Attr_len = 0;
                IntPtr Attr = IntPtr.Zero;

                // The first call only reports the ATR length in Attr_len. A buffer of that size is
                // then allocated and filled by the second call.
                retVal = Winscard.SCardGetAttrib(hCard, Constants.SCARD_ATTR_ATR_STRING, ref Attr, ref Attr_len);
                if (retVal != Winscard.SCARD_S_SUCCESS)
                {
                    Winscard.SCardDisconnect(hCard, Winscard.SCARD_DISPOSITION.SCARD_RESET_CARD);
                    return atr;
                }

                Attr = Marshal.AllocCoTaskMem((int)Attr_len);
                atr = new byte[Attr_len];

                retVal = Winscard.SCardGetAttrib(hCard, Constants.SCARD_ATTR_ATR_STRING, ref Attr, ref Attr_len);
                if (retVal != Winscard.SCARD_S_SUCCESS)
                {
                    Winscard.SCardDisconnect(hCard, Winscard.SCARD_DISPOSITION.SCARD_RESET_CARD);
                    Marshal.FreeCoTaskMem(Attr);
                    // atr was already allocated with Attr_len zero bytes, so this path returns a
                    // zero-filled array rather than null.
                    return atr;
                }

                Marshal.Copy(Attr, atr, 0, (int)Attr_len);
                Marshal.FreeCoTaskMem(Attr);

                // On success the card is left as is rather than reset, and the context is
                // released.
                retVal = Winscard.SCardDisconnect(hCard, Winscard.SCARD_DISPOSITION.SCARD_LEAVE_CARD);
                retVal = Winscard.SCardReleaseContext(hCardContext);
            }

            return atr;
        }

        /// <summary>
        /// GetCertificate
        /// </summary>
        internal static X509Certificate2 GetCertificate(KeyInfo keyInfo)
        {
            KeyInfoX509Data clause;

            // Returns the first certificate from the first KeyInfoX509Data clause that carries
            // one, or null if no clause does. Clauses are recognized by comparing their ToString
            // text with the KeyInfoX509Data type name. XMLDSig.Verify uses this when it was given
            // no certificate.
            foreach (object k in keyInfo)
            {
                if (k.ToString() == "System.Security.Cryptography.Xml.KeyInfoX509Data")
                {
                    clause = (KeyInfoX509Data)k;
                    // A clause with only issuer and serial holds no certificate and is skipped.
                    X509Certificate2 cert = clause.Certificates != null && clause.Certificates.Count > 0 ? clause.Certificates[0] as X509Certificate2 : null;
                    if (cert != null)
                    {
                        return cert;
                    }
                }
            }
            return null;
        }

        internal static string HexString(byte[] contents)
        {
            const string HEX = "0123456789ABCDEF";
            // A null or empty input returns null, not an empty string.
            if (contents == null || contents.Length == 0) return null;
            StringBuilder builder = new StringBuilder(contents.Length * 2);
            // take a byte and look at it as two nybbles, display each
            for (int i = 0; i < contents.Length; i++)
            {
                // Each byte becomes two characters, high nybble first. For example, 0x1F gives '1'
                // from 1 and 'F' from 15, so the text is "1F".
                builder.Append(HEX[(contents[i] >> 4)]);
                builder.Append(HEX[contents[i] & 0x0F]);
            }
            return builder.ToString();
        }

        public static void ByteArrayReverse(byte[] array)
        {
            // Reverses the array in place, so the caller's array is changed.
            Array.Reverse(array);
        }

        public static void ThrowLastError(string message)
        {
            // Reads the last Win32 error recorded on this thread, which is meaningful only right
            // after a P/Invoke call that sets it.
            int err = Marshal.GetLastWin32Error();
            Util.ThrowLastError(message, err);
        }

        public static void ThrowLastError(string message, int err)
        {
            throw new Exception(message + Strings.Util_ThrowLastError_ErrorCode + err.ToString());
        }

        public static void ThrowLastError(string message, uint err)
        {
            // In the default unchecked context, codes above int.MaxValue wrap to negative; for
            // example, 4294967295 becomes -1.
            Util.ThrowLastError(message, (int)err);
        }

        public static void ReportLastError(string message)
        {
            // Only writes to the Trace listeners; nothing is thrown.
            Trace.WriteLine(message);
        }

        public static void ReportLastError(string message, int err)
        {
            Trace.WriteLine(string.Format(Strings.Util_ReportLastError_LastError, message, err.ToString()));
        }

        public static string GetWin32ErrorMessage()
        {
            // Win32Exception looks up the system message text for the calling thread's last Win32
            // error code.
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        public static string GetWin32ErrorMessage(int error)
        {
            return new Win32Exception(error).Message;
        }

        public static string GetWin32ErrorMessage(uint error)
        {
            return Util.GetWin32ErrorMessage((int)error);
        }
    }
}
