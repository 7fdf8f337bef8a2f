/*
 * Forwards PKCS#11 calls by name, through reflection, to static methods of a type with the fixed
 * name held in TypeName inside an assembly supplied at construction. Each wrapper packs its
 * arguments into an object array, looks the target method up again on every call, invokes it with
 * no instance, and casts the result to an int return code. For by-ref arguments, reflection writes
 * the callee's new values back into that same array, so the wrapper copies the matching slots out
 * into its ref parameters after the call. PKCS11Manager drives the slot, token, session, login and
 * PIN calls through one instance of this class.
 */
using System;
using System.Reflection;
namespace Document.Signer.API {
    public class PKCS11Lib {

        /// <summary>
        /// Each method constant must match a public method name on the target type exactly, because
        /// GetMethod matches names case-sensitively. A missing name yields null, and an overloaded
        /// name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        private class FunctionNames {

            /// <summary>
            /// The supplied assembly must define a type at exactly this namespace and name, since
            /// GetType looks it up by full name.
            /// </summary>
            internal const string TypeName = "Document.Signer.API.PKCS11Lib";
            internal const string C_Initialize = "C_Initialize";
            internal const string C_Finalize = "C_Finalize";
            internal const string C_GetSlotList = "C_GetSlotList";
            internal const string C_GetSlotInfo = "C_GetSlotInfo";
            internal const string C_GetTokenInfo = "C_GetTokenInfo";
            internal const string C_InitToken = "C_InitToken";
            internal const string C_InitPIN = "C_InitPIN";
            internal const string C_SetPIN = "C_SetPIN";
            internal const string C_OpenSession = "C_OpenSession";
            internal const string C_CloseSession = "C_CloseSession";
            internal const string C_CloseAllSessions = "C_CloseAllSessions";
            internal const string C_Login = "C_Login";
            internal const string C_Logout = "C_Logout";
            internal const string C_GetSessionInfo = "C_GetSessionInfo";
            internal const string C_FindObjectsInit = "C_FindObjectsInit";
            internal const string C_FindObjects = "C_FindObjects";
            internal const string C_FindObjectsFinal = "C_FindObjectsFinal";
            internal const string C_GetAttributeValue = "C_GetAttributeValue";
            internal const string C_SetAttributeValue = "C_SetAttributeValue";
            internal const string C_DestroyObject = "C_DestroyObject";
            internal const string C_CreateObject = "C_CreateObject";
            internal const string C_GenerateKeyPair = "C_GenerateKeyPair";
            internal const string C_SignInit = "C_SignInit";
            internal const string C_Sign = "C_Sign";
        }

        /// <summary>
        /// Used only to resolve the target type in the constructor.
        /// </summary>
        private Assembly pkcs11Lib;

        /// <summary>
        /// Resolved once and shared by every wrapper, while the methods themselves are looked up on
        /// each call.
        /// </summary>
        private Type pkcs11LibClass;

        /// <summary>
        /// If the assembly lacks the type, GetType returns null and construction still succeeds,
        /// but every wrapper then throws NullReferenceException at GetMethod.
        /// </summary>
        internal PKCS11Lib(Assembly pkcs11Lib) {
            this.pkcs11Lib = pkcs11Lib;
            pkcs11LibClass = this.pkcs11Lib.GetType(FunctionNames.TypeName);
        }

        public int C_Initialize(IntPtr pInitArgs) {
            // Invoke(null, ...) targets a static method. An exception raised inside the callee
            // reaches the caller wrapped in TargetInvocationException, and the (int) unboxing
            // needs the callee to return int exactly.
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_Initialize).Invoke(null, new object[] { pInitArgs });
        }

        public int C_Finalize(IntPtr pReserved) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_Finalize).Invoke(null, new object[] { pReserved });
        }

        /// <summary>
        /// PKCS11Manager calls this twice. The first call passes IntPtr.Zero so that only pulCount
        /// is filled, and the second passes a buffer of that many 32-bit slots. For example, two
        /// readers give a count of 2, then a buffer of two Int32 values is filled.
        /// </summary>
        public int C_GetSlotList(byte tokenPresent, IntPtr pSlotList, ref uint pulCount) {
            object[] parameters = new object[] { tokenPresent, pSlotList, pulCount };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GetSlotList).Invoke(null, parameters);
            // Reflection stores the callee's by-ref result in parameters[2]. The uint unboxing
            // requires the callee's parameter to be uint, otherwise it throws
            // InvalidCastException.
            pulCount = (uint)parameters[2];
            return retVal;
        }

        public int C_GetSlotInfo(uint slotID, ref Structures.CK_SLOT_INFO pInfo) {
            // The struct is boxed into the array, so the callee fills the boxed copy. That copy is
            // then unboxed back into pInfo; without this step the caller would keep its original
            // empty struct.
            object[] parameters = new object[] { slotID, pInfo };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GetSlotInfo).Invoke(null, parameters);
            pInfo = (Structures.CK_SLOT_INFO)parameters[1];
            return retVal;
        }

        public int C_GetTokenInfo(uint slotID, ref Structures.CK_TOKEN_INFO pInfo) {
            object[] parameters = new object[] { slotID, pInfo };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GetTokenInfo).Invoke(null, parameters);
            pInfo = (Structures.CK_TOKEN_INFO)parameters[1];
            return retVal;
        }

        /// <summary>
        /// The byte arrays are passed as references, so any change the library makes to their
        /// contents is visible to the caller. pinlen tells the library how many bytes of pin to
        /// read.
        /// </summary>
        public int C_InitToken(uint slotID, byte[] pin, uint pinlen, byte[] label) {
            object[] parameters = new object[] { slotID, pin, pinlen, label };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_InitToken).Invoke(null, parameters);
            pin = (byte[])parameters[1];
            label = (byte[])parameters[3];
            return retVal;
        }

        public int C_InitPIN(uint hSession, byte[] pin, uint ulPinLen) {
            object[] parameters = new object[] { hSession, pin, ulPinLen };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_InitPIN).Invoke(null, parameters);
            pin = (byte[])parameters[1];
            return retVal;
        }

        public int C_SetPIN(uint hSession, byte[] pOldPin, uint ulOldPinLen, byte[] pNewPin, uint ulNewPinLen) {
            object[] parameters = new object[] { hSession, pOldPin, ulOldPinLen, pNewPin, ulNewPinLen };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_SetPIN).Invoke(null, parameters);
            pOldPin = (byte[])parameters[1];
            pNewPin = (byte[])parameters[3];
            return retVal;
        }

        /// <summary>
        /// PKCS11Manager passes IntPtr.Zero for application and 0 for notify. The new session
        /// handle comes back through parameters[4] into phSession.
        /// </summary>
        public int C_OpenSession(uint slotID, uint flags, IntPtr application, uint notify, ref uint phSession) {
            object[] parameters = new object[] { slotID, flags, application, notify, phSession };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_OpenSession).Invoke(null, parameters);
            phSession = (uint)parameters[4];
            return retVal;
        }

        public int C_CloseSession(uint hSession) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_CloseSession).Invoke(null, new object[] { hSession });
        }

        public int C_CloseAllSessions(uint slotID) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_CloseAllSessions).Invoke(null, new object[] { slotID });
        }

        public int C_Login(uint hSession, uint userType, byte[] pPin, uint ulPinLen) {
            object[] parameters = new object[] { hSession, userType, pPin, ulPinLen };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_Login).Invoke(null, parameters);
            pPin = (byte[])parameters[2];
            return retVal;
        }

        public int C_Logout(uint hSession) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_Logout).Invoke(null, new object[] { hSession });
        }

        public int C_GetSessionInfo(uint hSession, ref Structures.CK_SESSION_INFO sessionInfo) {
            object[] parameters = new object[] { hSession, sessionInfo };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GetSessionInfo).Invoke(null, parameters);
            sessionInfo = (Structures.CK_SESSION_INFO)parameters[1];
            return retVal;
        }

        public int C_FindObjectsInit(uint hSession, Structures.CK_ATTRIBUTE[] pTemplate, uint ulCount) {
            object[] parameters = new object[] { hSession, pTemplate, ulCount };
            int retVal = 0;
            // Unlike the other wrappers, this one catches every exception, including a missing
            // type or method and a TargetInvocationException from the callee, so it returns a code
            // instead of throwing.
            try {
                retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_FindObjectsInit).Invoke(null, parameters);
            }
            catch(Exception ex) {
                string s = ex.Message;
                // A failed call is reported as CKR_GENERAL_ERROR, so callers do not search.
                retVal = 0x05;
            }
            pTemplate = (Structures.CK_ATTRIBUTE[])parameters[1];
            return retVal;
        }

        /// <summary>
        /// phObject holds one handle, and pulObjectCount reports from parameters[3] how many the
        /// callee found. Under PKCS#11 that count is 0 once the search is exhausted, and the search
        /// is closed with C_FindObjectsFinal.
        /// </summary>
        public int C_FindObjects(uint hSession, ref uint phObject, uint ulMaxObjectCount, ref uint pulObjectCount) {
            object[] parameters = new object[] { hSession, phObject, ulMaxObjectCount, pulObjectCount };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_FindObjects).Invoke(null, parameters);
            phObject = (uint)parameters[1];
            pulObjectCount = (uint)parameters[3];
            return retVal;
        }

        public int C_FindObjectsFinal(uint hSession) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_FindObjectsFinal).Invoke(null, new object[] { hSession });
        }

        /// <summary>
        /// Takes a single CK_ATTRIBUTE by ref rather than an array. The callee's updated attribute,
        /// such as a filled length or value, is unboxed back from parameters[2].
        /// </summary>
        public int C_GetAttributeValue(uint hSession, uint hObject, ref Structures.CK_ATTRIBUTE pTemplate, uint ulCount) {
            object[] parameters = new object[] { hSession, hObject, pTemplate, ulCount };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GetAttributeValue).Invoke(null, parameters);
            pTemplate = (Structures.CK_ATTRIBUTE)parameters[2];
            return retVal;
        }

        public int C_SetAttributeValue(uint hSession, uint hObject, Structures.CK_ATTRIBUTE[] pTemplate, uint ulCount) {
            object[] parameters = new object[] { hSession, hObject, pTemplate, ulCount };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_SetAttributeValue).Invoke(null, parameters);
            pTemplate = (Structures.CK_ATTRIBUTE[])parameters[2];
            return retVal;
        }

        public int C_DestroyObject(uint hSession, uint hObject) {
            return (int)pkcs11LibClass.GetMethod(FunctionNames.C_DestroyObject).Invoke(null, new object[] { hSession, hObject });
        }

        public int C_CreateObject(uint hSession, Structures.CK_ATTRIBUTE[] pTemplate, uint ulCount, ref uint phObject) {
            object[] parameters = new object[] { hSession, pTemplate, ulCount, phObject };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_CreateObject).Invoke(null, parameters);
            pTemplate = (Structures.CK_ATTRIBUTE[])parameters[1];
            phObject = (uint)parameters[3];
            return retVal;
        }

        public int C_GenerateKeyPair(
                uint hSession,
                ref Structures.CK_MECHANISM pMechanism,
                ref Structures.CK_ATTRIBUTE pPublicKeyTemplate,
                uint ulPublicKeyAttributeCount,
                ref Structures.CK_ATTRIBUTE pPrivateKeyTemplate,
                uint ulPrivateKeyAttributeCount,
                ref int phPublicKey,
                ref int phPrivateKey
            ) {
            // Reflection binds arguments by position, so this order must match the callee's
            // parameter order exactly. Indices 1, 2, 4, 6 and 7 are read back after the call.
            object[] parameters = new object[] {
                hSession,
                pMechanism,
                pPublicKeyTemplate,
                ulPublicKeyAttributeCount,
                pPrivateKeyTemplate,
                ulPrivateKeyAttributeCount,
                phPublicKey, phPrivateKey
            };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_GenerateKeyPair).Invoke(null, parameters);
            pMechanism = (Structures.CK_MECHANISM)parameters[1];
            pPublicKeyTemplate = (Structures.CK_ATTRIBUTE)parameters[2];
            pPrivateKeyTemplate = (Structures.CK_ATTRIBUTE)parameters[4];
            // The key handles come back as int, unlike the uint handles elsewhere, so these
            // unboxing casts need the callee to declare int parameters at indices 6 and 7.
            phPublicKey = (int)parameters[6];
            phPrivateKey = (int)parameters[7];
            return retVal;
        }

        /// <summary>
        /// Under PKCS#11 this must precede C_Sign on the same session, with hKey naming the signing
        /// key. The mechanism is unboxed back from parameters[1] in case the callee altered it.
        /// </summary>
        public int C_SignInit(uint hSession, ref Structures.CK_MECHANISM pMechanism, uint hKey) {
            object[] parameters = new object[] { hSession, pMechanism, hKey };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_SignInit).Invoke(null, parameters);
            pMechanism = (Structures.CK_MECHANISM)parameters[1];
            return retVal;
        }

        public int C_Sign(uint hSession, byte[] pData, uint ulDataLen, byte[] pSignature, ref uint pulSignatureLen) {
            // The arrays are handed to the library whole, so it reads the data and writes the
            // signature in place.
            object[] parameters = new object[] { hSession, pData, ulDataLen, pSignature, pulSignatureLen };
            int retVal = (int)pkcs11LibClass.GetMethod(FunctionNames.C_Sign).Invoke(null, parameters);
            pData = (byte[])parameters[1];
            pSignature = (byte[])parameters[3];
            // pulSignatureLen carries the buffer size in and the signature length out. Under
            // PKCS#11, a buffer that is too small yields CKR_BUFFER_TOO_SMALL together with the
            // needed length.
            pulSignatureLen = (uint)parameters[4];
            return retVal;
        }
    }
}
