using Document.Signer.API.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Document.Signer.API {
   

    /// <summary>
    /// Class representing smart card manager using PKCS#11 interface. 
    /// </summary>
    public class PKCS11Manager : IPKCS11Manager {

        #region Private data

        /// <summary>
        /// Path or name passed to PKCS11Template.GetLibrary; null until SmartCardLibrary is set.
        /// </summary>
        private string _smartCardLibrary;   // smart card library
        private PKCS11Lib _pkcs11Lib;

        /// <summary>
        /// At most one session is held at a time; OpenSession closes the previous one before
        /// opening another.
        /// </summary>
        private uint _session;          // handle to open session, zero if no open session

        /// <summary>
        /// The token fields stay null or -1 until LoadTokenInfo or OpenSession has read a token.
        /// </summary>
        private string _serialNumber;
        private string _manufacturerID;
        private string _label;
        private int _minimalPinLength;
        private int _maximalPinLength;
        private int _pinRetries;

        #endregion

        /// <summary>
        /// Initializes the IPKCS11Manager component
        /// </summary>
        public PKCS11Manager() {
            // initialize everything
            _smartCardLibrary = null;
            _pkcs11Lib = null;
            _session = 0;
            _serialNumber = null;
            _manufacturerID = null;
            _label = null;
            _minimalPinLength = -1;
            _maximalPinLength = -1;
            _pinRetries = -1;
        }

        /// <summary>
        /// Destructor - finally we can close open session
        /// </summary>
        ~PKCS11Manager() {
            // CloseSession makes no library call when _session is 0, so a manager that never
            // opened a session, or was cleared, does nothing here.
            CloseSession();
        }

        #region Public properties

        /// <summary>
        /// Gets the token label.
        /// </summary>
        public string Label {
            get {
                return _label;
            }
        }

        /// <summary>
        /// Gets the token manufacturer.
        /// </summary>
        public string Manufacturer {
            get {
                return _manufacturerID;
            }
        }

        /// <summary>
        /// Gets the maximal PIN lenght.
        /// </summary>
        public int MaximalPinLength {
            get {
                return _maximalPinLength;
            }
        }

        /// <summary>
        /// Gets the minimal PIN lenght.
        /// </summary>
        public int MinimalPinLength {
            get {
                return _minimalPinLength;
            }
        }

        /// <summary>
        /// Gets the number of PIN tries left.
        /// The value 0 means that PIN is locked.
        /// The value -1 means unknown value.
        /// </summary>
        public int PinRetries {
            get {
                return _pinRetries;
            }
        }

        /// <summary>
        /// Gets the token serial number.
        /// </summary>
        public string SerialNumber {
            get {
                return _serialNumber;
            }
        }

        /// <summary>
        /// Gets the value indicating whether session is open.
        /// If we attempt to call OpenSession, then first existing session will be closed.
        /// </summary>
        public bool SessionOpen {
            get {
                // A handle of 0 is the only value meaning no session.
                return (_session == 0) ? false : true;
            }
        }

        /// <summary>
        /// Gets or sets the loaded smart card library DLL filename. 
        /// </summary>
        public string SmartCardLibrary {
            get {
                return _smartCardLibrary;
            }

            set {
                if (value == null)
                    throw new ArgumentNullException();
                _smartCardLibrary = value;
                // Setting the library does not touch _session, so a session opened through the
                // previous library keeps its handle.
                _pkcs11Lib = PKCS11Template.GetLibrary(_smartCardLibrary);
            }
        }

        /// <summary>
        /// Gets the handle to open session.
        /// </summary>
        /// <remarks>
        /// If session is not open, the exception is thrown.
        /// </remarks>
        public uint Session {
            get {
                // Callers get an exception rather than the 0 handle, which the library would
                // reject.
                if (_session == 0)
                    throw new Exception(Strings.PKCS11Manager_Session_InvalidSession);
                return _session;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Login to token.
        /// </summary>
        /// <param name="pin">PIN</param>
        /// <remarks>
        /// Session of token must be already opened.
        /// </remarks>
        public bool Login(string pin) {
            // Login, ChangePin and UnblockCard all require an open session; a null pin throws
            // NullReferenceException at the length check.
            if (_session == 0)
                throw new Exception(Strings.PKCS11Manager_ChangePin_InvalidSession);

            // The fixed minimum of 4 counts UTF-16 characters and ignores the token's own
            // MinimalPinLength.
            if (pin.Length < 4)
                throw new Exception(Strings.PKCS11Manager_ChangePin_InvalidPinLength);

            try {
                byte[] pPin = Encoding.UTF8.GetBytes(pin);

                // User type 1 is the normal user in PKCS#11; the PIN is sent as UTF-8 bytes, so
                // the byte length can exceed pin.Length.
                int retVal = _pkcs11Lib.C_Login(_session, PKCS11Constants.CKU_USER, pPin, (uint)pPin.Length);
                if (retVal != (int)Constants.Return.CKR_OK && retVal != (int)Constants.Return.CKR_USER_ALREADY_LOGGED_IN)
                    throw new Exception(Strings.PKCS11Manager_ChangePin_ErrorLogin);

                // An already logged-in session returns false, meaning the PIN was not checked.
                if (retVal != (int)Constants.Return.CKR_OK)
                    return false;
                
                return true;

            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
            finally {
                // Logout runs on every path, so Login only verifies the PIN and always leaves the
                // session logged out, including a login that existed before the call.
                if (_session != 0)
                    _pkcs11Lib.C_Logout(_session);
            }
        }

        /// <summary>
        /// Change the PIN for open session.
        /// </summary>
        /// <param name="oldPin">Old PIN</param>
        /// <param name="newPin">New PIN</param>
        public void ChangePin(string oldPin, string newPin) {
            if (_session == 0)
                throw new Exception(Strings.PKCS11Manager_ChangePin_InvalidSession);

            // Both PINs are checked against the same fixed minimum of 4 characters.
            if (oldPin.Length < 4 || newPin.Length < 4)
                throw new Exception(Strings.PKCS11Manager_ChangePin_InvalidPinLength);

            try {
                byte[] pOldPin = Encoding.UTF8.GetBytes(oldPin);
                byte[] pNewPin = Encoding.UTF8.GetBytes(newPin);

                // C_SetPIN in PKCS#11 acts on the user that is logged in, so the user login must
                // come first.
                int retVal = _pkcs11Lib.C_Login(_session, PKCS11Constants.CKU_USER, pOldPin, (uint)pOldPin.Length);
                if (retVal != (int)Constants.Return.CKR_OK && retVal != (int)Constants.Return.CKR_USER_ALREADY_LOGGED_IN)
                    throw new Exception(Strings.PKCS11Manager_ChangePin_ErrorLogin);

                retVal = _pkcs11Lib.C_SetPIN(_session, pOldPin, (uint)pOldPin.Length, pNewPin, (uint)pNewPin.Length);
                // Logout happens before the result is checked so a failed C_SetPIN still leaves
                // the session logged out; a failed login throws before this point.
                _pkcs11Lib.C_Logout(_session);

                if (retVal != (int)Constants.Return.CKR_OK)
                    throw new Exception(Strings.PKCS11Manager_ChangePin_ErrorSetPIN);

            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Change the PUK for open session.
        /// </summary>
        /// <param name="oldPuk">Old PUK</param>
        /// <param name="newPuk">New PUK</param>
        public void ChangePuk(string oldPuk, string newPuk) {
            if (_session == 0)
                throw new Exception(Strings.PKCS11Manager_ChangePuk_InvalidSession);

            try {
                byte[] pOldPin = Encoding.UTF8.GetBytes(oldPuk);
                byte[] pNewPin = Encoding.UTF8.GetBytes(newPuk);

                // User type 0 is the Security Officer, so C_SetPIN below changes the PUK rather
                // than the user PIN. No length check is applied to either PUK.
                int retVal = _pkcs11Lib.C_Login(_session, PKCS11Constants.CKU_SO, pOldPin, (uint)pOldPin.Length);
                if (retVal != (int)Constants.Return.CKR_OK && retVal != (int)Constants.Return.CKR_USER_ALREADY_LOGGED_IN)
                    throw new Exception(Strings.PKCS11Manager_ChangePuk_ErrorLogin);

                retVal = _pkcs11Lib.C_SetPIN(_session, pOldPin, (uint)pOldPin.Length, pNewPin, (uint)pNewPin.Length);
                _pkcs11Lib.C_Logout(_session);

                if (retVal != (int)Constants.Return.CKR_OK)
                    throw new Exception(Strings.PKCS11Manager_ChangePuk_ErrorSetPIN);

            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Close open session.
        /// </summary>
        public void CloseSession() {
            // C_CloseSession's result is ignored; the handle is forgotten either way, so a later
            // OpenSession starts clean.
            if (_session != 0) {
                _pkcs11Lib.C_CloseSession(_session);
                _session = 0;
            }
        }

        /// <summary>
        /// Get the list of all recognized card readers.
        /// </summary>
        /// <param name="onlyWithCardPresent">Indicates whether to count only the card readers with smart card present</param>
        /// <returns>List of recognized card readers</returns>
        public List<string> EnumCardReaders(bool onlyWithCardPresent) {
            if (_pkcs11Lib == null)
                throw new Exception(Strings.PKCS11Manager_EnumCardReaders_NoLibrary);

            List<string> readers = new List<string>();
            int retVal = 0;

            try {
                // The loop body runs once; break skips to the throw below with the failing retVal,
                // and the normal path returns from inside.
                while(true) {

                    // get the list length
                    uint count = 0;
                    // tokenPresent 1 counts only slots with a card inserted, 0 counts all slots.
                    retVal = _pkcs11Lib.C_GetSlotList(onlyWithCardPresent ? PKCS11Constants.CK_TRUE : PKCS11Constants.CK_FALSE, IntPtr.Zero, ref count);
                    if (retVal != 0)
                        break;

                    // get the slot indices
                    ManagedPointer mpSlots = new ManagedPointer((int)count, typeof(Int32));
                    // count is passed by ref and may be updated here, and Marshal.Copy below uses
                    // the updated value.
                    retVal = _pkcs11Lib.C_GetSlotList(onlyWithCardPresent ? PKCS11Constants.CK_TRUE : PKCS11Constants.CK_FALSE, mpSlots.Pointer, ref count);
                    if (retVal != 0)
                        break;

                    int[] slots = new int[count];
                    Marshal.Copy(mpSlots.Pointer, slots, 0, (int)count);

                    // get the slot info for every slot and extract the name
                    for (uint i = 0; i < count; i++) {

                        var info = new Structures.CK_SLOT_INFO();
                        retVal = _pkcs11Lib.C_GetSlotInfo((uint)slots[i], ref info);
                        // This break leaves only the for loop, so the readers gathered up to the
                        // failing slot are still returned.
                        if (retVal != 0)
                            break;

                        readers.Add(GetReaderName(ref info));
                    }

                    return readers;
                }

                throw new Exception(string.Format(Strings.PKCS11Manager_EnumCardReaders_ErrorSmartCardLibrary, retVal.ToString()));
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Load information about token.
        /// </summary>
        /// <param name="reader">Card reader name</param>
        public void LoadTokenInfo(string reader) {
            if (string.IsNullOrEmpty(reader))
                throw new ArgumentNullException("reader");

            if (_pkcs11Lib == null)
                throw new Exception(Strings.PKCS11Manager_LoadTokenInfo_NoLibrary);

            try {
                string readerName = null;
                int retVal = 0;

                while (true) {

                    // get the list length
                    uint count = 0;
                    // All slots are listed, with or without a card, so a reader can be matched
                    // even when it is empty.
                    retVal = _pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_FALSE, IntPtr.Zero, ref count);
                    if (retVal != 0)
                        break;

                    // get the slot indices
                    ManagedPointer mpSlots = new ManagedPointer((int)count, typeof(Int32));
                    retVal = _pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_FALSE, mpSlots.Pointer, ref count);
                    if (retVal != 0)
                        break;

                    int[] slots = new int[count];
                    Marshal.Copy(mpSlots.Pointer, slots, 0, (int)count);

                    // get the slot info for every slot and extract the name
                    uint i, firstMatch = count;
                    for (i = 0; i < count; i++) {

                        Structures.CK_SLOT_INFO info = new Structures.CK_SLOT_INFO();
                        retVal = _pkcs11Lib.C_GetSlotInfo((uint)slots[i], ref info);
                        if (retVal != 0)
                            break;

                        readerName = GetReaderName(ref info);
                        // An exact name match in any slot wins; without one, the first slot whose
                        // name holds the reader's, or is held in it, is taken. For example,
                        // "Reader" matches "Reader 0". A slot whose trimmed name is empty matches
                        // any reader, because Contains("") is true.
                        if (reader == readerName)
                            break;
                        if (firstMatch == count && (reader.Contains(readerName) || readerName.Contains(reader)))
                            firstMatch = i;
                    }

                    // A C_GetSlotInfo failure inside the for loop is caught here and turned into
                    // the library error below.
                    if (retVal != 0)
                        break;
                    if (i == count)
                        i = firstMatch;

                    // i reaches count only when the for loop ended without a match.
                    if (i == count) {
                        // not found
                        throw new Exception(Strings.PKCS11Manager_LoadTokenInfo_ErrorGetSlotInfo);
                    }

                    uint slot = (uint)slots[i];
                    Structures.CK_TOKEN_INFO tokenInfo = new Structures.CK_TOKEN_INFO();
                    retVal = _pkcs11Lib.C_GetTokenInfo(slot, ref tokenInfo);
                    if (retVal != 0)
                        throw new Exception(Strings.PKCS11Manager_LoadTokenInfo_ErrorGetTokenInfo);

                    // extract token info
                    ExtractTokenInfo(tokenInfo);

                    return;
                }

                throw new Exception(string.Format(Strings.PKCS11Manager_LoadTokenInfo_ErrorSmartCardLibrary, retVal.ToString()));
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Load information about token, if there is only one card reader with token that is present.
        /// Method fails if there are more than one card readers.
        /// </summary>
        public void LoadTokenInfo() {
            if(_pkcs11Lib == null)
                throw new Exception(Strings.PKCS11Manager_LoadTokenInfo_NoLibrary);

            try {
                int retVal = 0;
                // Throws when no token is present or when more than one is present.
                uint slot = GetUniqueSlotWithToken(_pkcs11Lib);
                
                Structures.CK_TOKEN_INFO tokenInfo = new Structures.CK_TOKEN_INFO();
                retVal = _pkcs11Lib.C_GetTokenInfo(slot, ref tokenInfo);
                if (retVal != 0)
                    throw new Exception(Strings.PKCS11Manager_LoadTokenInfo_ErrorGetTokenInfo);

                // extract token info
                ExtractTokenInfo(tokenInfo);

            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Open the RW session with card reader.
        /// If session is open then it will be closed first.
        /// </summary>
        /// <param name="reader">Card reader name</param>
        public void OpenSession(string reader) {
            if (string.IsNullOrEmpty(reader))
                throw new ArgumentNullException("reader");

            if (_pkcs11Lib == null)
                throw new Exception(Strings.PKCS11Manager_OpenSession_NoLibrary);

            // close any opened sessions
            CloseSession();

            try {
                string readerName = null;
                int retVal = 0;

                while (true) {

                    // get the list length
                    uint count = 0;
                    retVal = _pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_FALSE, IntPtr.Zero, ref count);
                    if (retVal != 0)
                        break;

                    // get the slot indices
                    ManagedPointer mpSlots = new ManagedPointer((int)count, typeof(Int32));
                    retVal = _pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_FALSE, mpSlots.Pointer, ref count);
                    if (retVal != 0)
                        break;

                    int[] slots = new int[count];
                    Marshal.Copy(mpSlots.Pointer, slots, 0, (int)count);

                    // get the slot info for every slot and extract the name
                    uint i, firstMatch = count;
                    for (i = 0; i < count; i++) {

                        Structures.CK_SLOT_INFO info = new Structures.CK_SLOT_INFO();
                        retVal = _pkcs11Lib.C_GetSlotInfo((uint)slots[i], ref info);
                        if (retVal != 0)
                            break;

                        readerName = GetReaderName(ref info);
                        if (reader == readerName)
                            break;
                        if (firstMatch == count && (reader.Contains(readerName) || readerName.Contains(reader)))
                            firstMatch = i;
                    }

                    if (retVal != 0)
                        break;
                    if (i == count)
                        i = firstMatch;

                    if (i == count) {
                        // not found
                        throw new Exception(Strings.PKCS11Manager_OpenSession_ErrorGetSlotInfo);
                    }

                    uint slot = (uint)slots[i];
                    Structures.CK_TOKEN_INFO tokenInfo = new Structures.CK_TOKEN_INFO();
                    retVal= _pkcs11Lib.C_GetTokenInfo(slot, ref tokenInfo);
                    if (retVal != 0)
                        throw new Exception(Strings.PKCS11Manager_OpenSession_ErrorGetTokenInfo);

                    // extract token info
                    ExtractTokenInfo(tokenInfo);

                    // open session
                    uint flags = (uint)(Constants.Flag.CKF_SERIAL_SESSION | Constants.Flag.CKF_RW_SESSION);
                    uint session = 0;
                    retVal = _pkcs11Lib.C_OpenSession(slot, flags, IntPtr.Zero, 0, ref session);
                    if (retVal != 0)
                        throw new Exception(Strings.PKCS11Manager_OpenSession_ErrorOpenSession);

                    // _session is assigned only after success, so a failure leaves SessionOpen
                    // false.
                    _session = session;

                    return;
                }

                throw new Exception(string.Format(Strings.PKCS11Manager_OpenSession_ErrorSmartCardLibrary, retVal.ToString()));
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Open the RW session with card, that must be the only card. 
        /// If session is open then it will be closed first.
        /// </summary>
        public void OpenSession() {
            if (_pkcs11Lib == null)
                throw new Exception(Strings.PKCS11Manager_OpenSession_NoLibrary);

            // close any opened sessions
            CloseSession();

            try {
                int retVal = 0;

                uint slot = GetUniqueSlotWithToken(_pkcs11Lib);

                Structures.CK_TOKEN_INFO tokenInfo = new Structures.CK_TOKEN_INFO();
                retVal = _pkcs11Lib.C_GetTokenInfo(slot, ref tokenInfo);
                if (retVal != 0)
                    throw new Exception(Strings.PKCS11Manager_OpenSession_ErrorGetTokenInfo);

                // extract token info
                ExtractTokenInfo(tokenInfo);

                // open session
                uint flags = (uint)(Constants.Flag.CKF_SERIAL_SESSION | Constants.Flag.CKF_RW_SESSION);
                uint session = 0;
                retVal = _pkcs11Lib.C_OpenSession(slot, flags, IntPtr.Zero, 0, ref session);
                if (retVal != 0)
                    throw new Exception(Strings.PKCS11Manager_OpenSession_ErrorOpenSession);

                _session = session;
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Unblock card - using PUK.
        /// </summary>
        /// <param name="puk">PUK</param>
        /// <param name="newPin">New PIN</param>
        public void UnblockCard(string puk, string newPin) {

            if (_session == 0)
                throw new Exception(Strings.PKCS11Manager_UnblockCard_InvalidSession);

            // Only the new PIN is length-checked; the PUK is sent as given.
            if (newPin.Length < 4)
                throw new Exception(Strings.PKCS11Manager_UnblockCard_InvalidPinLength);

            try {
                byte[] pPuk = Encoding.UTF8.GetBytes(puk);
                byte[] pNewPin = Encoding.UTF8.GetBytes(newPin);

                // use Security Officer login
                int retVal = _pkcs11Lib.C_Login(_session, PKCS11Constants.CKU_SO, pPuk, (uint)pPuk.Length);
                if (retVal != (int)Constants.Return.CKR_OK && retVal != (int)Constants.Return.CKR_USER_ALREADY_LOGGED_IN)
                    throw new Exception(Strings.PKCS11Manager_UnblockCard_ErrorLogin);

                retVal = _pkcs11Lib.C_InitPIN(_session, pNewPin, (uint)pNewPin.Length);
                if (retVal != (int)Constants.Return.CKR_OK) {
                    // Logs out before throwing so a failed C_InitPIN does not leave the Security
                    // Officer logged in; a failed login throws without a logout.
                    _pkcs11Lib.C_Logout(_session);
                    throw new Exception(Strings.PKCS11Manager_UnblockCard_ErrorInitPIN);
                }

                _pkcs11Lib.C_Logout(_session);
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Clear all previously set properties
        /// </summary>
        public void Clear() {
            // An open session is closed before the library is dropped, so SmartCardLibrary must
            // be set again before further use.
            if (_session != 0 && _pkcs11Lib != null)
                _pkcs11Lib.C_CloseSession(_session);
            _smartCardLibrary = null;
            _pkcs11Lib = null;
            _session = 0;
            _serialNumber = null;
            _manufacturerID = null;
            _label = null;
            _minimalPinLength = -1;
            _maximalPinLength = -1;
            _pinRetries = -1;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Extract the reader name from slotdescription member 
        /// inside the passed CK_SLOT_INFO structure
        /// </summary>
        /// <param name="info">CK_SLOT_INFO structure</param>
        /// <returns>Reader name</returns>
        private string GetReaderName(ref Structures.CK_SLOT_INFO info) {
            // slotDescription is a fixed-size, space-padded field, so only trailing spaces are
            // removed; NUL bytes, if any, stay in the name used for matching.
            string readerName = Encoding.UTF8.GetString(info.slotDescription);

            return readerName.TrimEnd(' ');
        }

        /// <summary>
        /// Get the single slot with token in it.
        /// </summary>
        /// <param name="pkcs11Lib">PKCS11Lib object</param>
        /// <returns>Single slot with token in it</returns>
        private uint GetUniqueSlotWithToken(PKCS11Lib pkcs11Lib) {
            uint count = 0;
            // tokenPresent 1 counts only slots holding a card, so count is the number of inserted
            // tokens.
            int retVal = pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_TRUE, IntPtr.Zero, ref count);
            if (retVal != 0)
                throw new Exception(Strings.PKCS11Manager_GetUniqueSlotWithToken_ErrorGetSlotList_General);

            if (count == 0)
                throw new Exception(Strings.PKCS11Manager_GetUniqueSlotWithToken_ErrorGetSlotList_NoTokens);

            if (count > 1)
                throw new Exception(Strings.PKCS11Manager_GetUniqueSlotWithToken_ErrorGetSlotList_MultipleTokens);

            // A one-element buffer is enough because count was just checked to be 1. If a second
            // card is inserted between the two calls, the second call can fail because the buffer
            // is too small.
            ManagedPointer mpSlot = new ManagedPointer(1, typeof(Int32));
            retVal = pkcs11Lib.C_GetSlotList(PKCS11Constants.CK_TRUE, mpSlot.Pointer, ref count);
            if (retVal != 0)
                throw new Exception(Strings.PKCS11Manager_GetUniqueSlotWithToken_ErrorGetSlotList_General);
            
            int[] slots = new int[1];
            Marshal.Copy(mpSlot.Pointer, slots, 0, 1);

            return (uint)slots[0];
        }

        /// <summary>
        /// Extract the info from CK_TOKEN_INFO structures into Manager members.
        /// </summary>
        /// <param name="tokenInfo">CK_TOKEN_INFO structure</param>
        private void ExtractTokenInfo(Structures.CK_TOKEN_INFO tokenInfo) {
            char[] trimChars = new char[] { ' ', '\0' };
            // The serial number keeps its padding, unlike manufacturer and label, which lose
            // spaces and NULs at both ends.
            _serialNumber = Encoding.ASCII.GetString(tokenInfo.serialNumber);
            _manufacturerID = Encoding.ASCII.GetString(tokenInfo.manufacturerID).Trim(trimChars);
            _label = Encoding.ASCII.GetString(tokenInfo.lbl).Trim(trimChars);
            // The unsigned lengths are cast to int; the -1 defaults remain only until a token has
            // been read.
            _minimalPinLength = (int)tokenInfo.ulMinPinLen;
            _maximalPinLength = (int)tokenInfo.ulMaxPinLen;

            // The flags are tested from most to least severe, so a locked PIN reports 0 even if
            // the other bits are also set.
            if ((tokenInfo.flags & PKCS11Constants.CKF_USER_PIN_LOCKED) != 0) {
                // user PIN locked
                _pinRetries = 0;
            }
            else if ((tokenInfo.flags & PKCS11Constants.CKF_USER_PIN_FINAL_TRY) != 0) {
                // final try left
                _pinRetries = 1;
            }
            else if ((tokenInfo.flags & PKCS11Constants.CKF_USER_PIN_COUNT_LOW) != 0) {
                // tries left count is low
                _pinRetries = 2;
            }
            else {
                // With none of the three bits set, 3 tries are assumed; the token does not report
                // the actual count.
                _pinRetries = 3;
            }
        }

        #endregion
    }

}
