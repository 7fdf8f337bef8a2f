/*
 * Builds, at run time, a class that binds PKCS#11 functions from a native library whose path is
 * only known when the program runs. AddCryptoLib formats the embedded C# source with that path,
 * compiles it in memory and stores the result in a static table keyed by the path. GetLibrary
 * compiles on demand, wraps the compiled assembly in a PKCS11Lib and calls C_Initialize before
 * handing it out. FreeResources and the finalizer walk the same table and call C_Finalize on every
 * library compiled so far, reporting failures instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
    /*
	 * Klasa koja sluzi za kreiranje proksija prema dll-u za eToken.
	 * */
	public class PKCS11Template
	{
		#region PKCS#11 Cs Edited 

        /// <summary>
        /// This is a string.Format template: {0} is replaced by the library path in every
        /// DllImport, and doubled braces become single braces after formatting, so any brace added
        /// to this source must also be doubled. Every function uses the Cdecl calling convention
        /// and returns the PKCS#11 result code as Int32.
        /// </summary>
        private const string code = @"
using System;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{{
	public class PKCS11Lib
	{{
		#region General Purpose functions
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_Initialize(IntPtr pInitArgs);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_Finalize(IntPtr pReserved);

		/*
		C_GetInfo
		C_GetFunctionList
		*/

		#endregion

		#region token and slot functions
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GetSlotList(byte tokenPresent, IntPtr pSlotList, ref UInt32 pulCount);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GetSlotInfo(UInt32 slotID, ref Structures.CK_SLOT_INFO pInfo);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GetTokenInfo(UInt32 slotID, ref Structures.CK_TOKEN_INFO pInfo);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_InitToken(UInt32 slotID,[MarshalAs(UnmanagedType.LPArray)] byte[] pin, UInt32 pinlen, [MarshalAs(UnmanagedType.LPArray)]byte[] label);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_InitPIN(UInt32 hSession,[MarshalAs(UnmanagedType.LPArray)] byte[] pin, UInt32 ulPinLen);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_SetPIN(UInt32 hSession, [MarshalAs(UnmanagedType.LPArray)] byte[] pOldPin, UInt32 ulOldPinLen,[MarshalAs(UnmanagedType.LPArray)] byte[] pNewPin, UInt32 ulNewPinLen);

		/*

		C_WaitForSlotEvent
		C_GetMechanismList
		C_GetMechanismInfo
		*/
		#endregion

		#region Session management functions
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_OpenSession(UInt32 slotID, UInt32 flags, IntPtr application, UInt32 notify, ref UInt32 phSession);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_CloseSession(UInt32 hSession);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_CloseAllSessions(UInt32 slotID);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_Login(UInt32 hSession, UInt32 userType,[MarshalAs(UnmanagedType.LPArray)]byte[] pPin, UInt32 ulPinLen);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_Logout(UInt32 hSession);

        [DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GetSessionInfo(UInt32 hSession, ref Structures.CK_SESSION_INFO sessionInfo);

		/*
		C_GetOperationState
		C_SetOperationState
		*/
		#endregion

		#region OBJECT MANAGEMENT FUNCTIONS

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_FindObjectsInit(UInt32 hSession, 
        [MarshalAs(UnmanagedType.LPArray)]Structures.CK_ATTRIBUTE[] pTemplate, UInt32 ulCount);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_FindObjects(UInt32 hSession, ref UInt32 phObject, UInt32 ulMaxObjectCount, ref UInt32 pulObjectCount);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_FindObjectsFinal(UInt32 hSession);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GetAttributeValue(UInt32 hSession, UInt32 hObject, 
        ref Structures.CK_ATTRIBUTE pTemplate, UInt32 ulCount);

        [DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_SetAttributeValue(UInt32 hSession, UInt32 hObject, 
        [MarshalAs(UnmanagedType.LPArray)]Structures.CK_ATTRIBUTE[] pTemplate, UInt32 ulCount);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_DestroyObject(UInt32 hSession, UInt32 hObject);

		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_CreateObject(UInt32 hSession, 
        [MarshalAs(UnmanagedType.LPArray)]Structures.CK_ATTRIBUTE[] pTemplate, UInt32 ulCount, ref UInt32 phObject);
		/*
		C_CopyObject
		C_GetObjectSize
		*/
		#endregion

		#region key management functions
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_GenerateKeyPair(UInt32 hSession,
			ref Structures.CK_MECHANISM pMechanism,
			ref Structures.CK_ATTRIBUTE pPublicKeyTemplate,
			UInt32 ulPublicKeyAttributeCount,
			ref Structures.CK_ATTRIBUTE pPrivateKeyTemplate,
			UInt32 ulPrivateKeyAttributeCount, //uint
			ref Int32 phPublicKey, //ovde ide ref uint sigurno
			ref Int32 phPrivateKey
			);
		#endregion

		#region signature functions
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_SignInit(UInt32 hSession,
			ref Structures.CK_MECHANISM pMechanism,
			UInt32 hKey
			);
		[DllImport(""{0}"", CallingConvention = CallingConvention.Cdecl)]
		public extern static Int32 C_Sign(UInt32 hSession,
			byte[] pData,
			UInt32 ulDataLen,
			byte[] pSignature,
			ref UInt32 pulSignatureLen
			);
		#endregion
	}}
}}";
		#endregion

		/// <summary>
		/// Metoda koja vrsi kompileciju i prevodi klasu u memoriji.
		/// </summary>
		/// <param name="cryptoLib">PKCS library path</param>
		public static void AddCryptoLib(string cryptoLib)
		{
			// A Hashtable returns null for a missing key, so this check makes a second call for a
			// path that is already compiled do nothing.
			if (compilationResults[cryptoLib] != null) return;

			Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
			System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters();

			// The assembly is loaded into the current process instead of being written out as an
			// executable, so GetLibrary can read it back through CompiledAssembly.
			parameters.IncludeDebugInformation = true;
			parameters.GenerateInMemory = true;
			parameters.GenerateExecutable = false;
			// The generated source uses the Structures types, so this assembly must be referenced
			// for the compile to succeed.
			parameters.ReferencedAssemblies.Add("Document.Signer.API.dll");

			// Only the library path is substituted, with its backslashes escaped, so a Windows
			// path stays the same inside the generated C# literal.
			string cryptoLibCode = string.Format(code, cryptoLib.Replace("\\", "\\\\"));
			System.CodeDom.Compiler.CompilerResults compilationResult = provider.CompileAssemblyFromSource(parameters, cryptoLibCode);

			// Any entry in Errors stops here with an exception and leaves the table without an
			// entry for this path, so a later call tries to compile again.
			if (compilationResult.Errors.Count > 0) throw new Exception(Strings.PKCS11Template_AddCryptoLib_FailedCompilation);

			// Two first calls for one path may both compile; the later result replaces the
			// earlier one instead of failing on the duplicate key.
			lock (compilationResults) compilationResults[cryptoLib] = compilationResult;

		}
		/// <summary>
		/// Dobija se ccrypto library
		/// </summary>
		/// <param name="cryptoLib">Putanja do libcastle.so</param>
		/// <returns></returns>
		public static PKCS11Lib GetLibrary(string cryptoLib)
		{
			// A missing entry triggers compilation, and the table is then read a second time
			// because AddCryptoLib returns nothing.
			System.CodeDom.Compiler.CompilerResults compilationResult = (System.CodeDom.Compiler.CompilerResults)compilationResults[cryptoLib];
			if (compilationResult == null) AddCryptoLib(cryptoLib);

			compilationResult = (System.CodeDom.Compiler.CompilerResults)compilationResults[cryptoLib];
			// Reached only if the second lookup still finds nothing, since compile failures have
			// already thrown inside AddCryptoLib.
			if (compilationResult == null) throw new Exception(Strings.PKCS11Template_GetLibrary_ErrorBase + cryptoLib);
			
			// A new wrapper is built and C_Initialize runs on every call, so two GetLibrary calls
			// for one path initialise the native library twice.
			PKCS11Lib proxyClass = new PKCS11Lib(compilationResult.CompiledAssembly);
			Int32 errorCode = proxyClass.C_Initialize(IntPtr.Zero);
			// The proxy is returned only for CKR_OK or the code 0x191; any other code becomes an
			// exception that names the path.
			if (errorCode != (Int32)Constants.CKR_OK && errorCode != 0x191)
				throw new Exception(Strings.PKCS11Template_GetLibrary_ErrorBase + cryptoLib);

			return proxyClass;
		}

		/// <summary>
		/// Metoda koja cisti resurse koje je zauzeo CryptoAPI. 
		/// </summary>
		~PKCS11Template()
		{
			// Runs when a PKCS11Template object is collected, and finalises every library in the
			// static table, not just ones linked to this object.
			foreach(object compilationResult in compilationResults.Values)
			{
				PKCS11Lib proxyClass = new PKCS11Lib((compilationResult as System.CodeDom.Compiler.CompilerResults).CompiledAssembly);
				// Preset to CKR_OK so the variable has a defined value if C_Finalize throws before
				// assigning it.
				Int32 errorCode = (Int32)Constants.CKR_OK;
				try
				{
					errorCode = proxyClass.C_Finalize(IntPtr.Zero);	
					if (errorCode != (Int32)Constants.CKR_OK)
						Util.ReportLastError(Strings.PKCS11Template_Destructor_CFinalizeError, errorCode);
				}
				catch (Exception ex)
				{
					Util.ReportLastError(string.Format(Strings.PKCS11Template_Destructor_CFinalizeMessage, ex.Message));
				}
				proxyClass = null;
			}
		}

		/// <summary>
		/// Does the same work as the finalizer, but on demand, calling C_Finalize on each compiled
		/// library and reporting errors through Util.ReportLastError without throwing. Entries stay
		/// in the table, so a later GetLibrary reuses the compiled assembly and calls C_Initialize
		/// again.
		/// </summary>
		public static void FreeResources()
		{
			foreach(object compilationResult in compilationResults.Values)
			{
				PKCS11Lib proxyClass = new PKCS11Lib((compilationResult as System.CodeDom.Compiler.CompilerResults).CompiledAssembly);
				Int32 errorCode = (Int32)Constants.CKR_OK;
				try
				{
					// A non-OK code is reported together with the code, an exception from the call
					// is reported by its message, and in both cases the loop moves on to the next
					// library.
					errorCode = proxyClass.C_Finalize(IntPtr.Zero);	
					if (errorCode != (Int32)Constants.CKR_OK)
						Util.ReportLastError(Strings.PKCS11Template_Destructor_CFinalizeError, errorCode);
				}
				catch (Exception ex)
				{
					Util.ReportLastError(string.Format(Strings.PKCS11Template_Destructor_CFinalizeMessage, ex.Message));
				}
				proxyClass = null;
			}
		}

		/// <summary>
		/// Keyed by library path, valued by CompilerResults; shared across all callers, which
		/// write it one at a time.
		/// </summary>
		private static System.Collections.Hashtable compilationResults = new System.Collections.Hashtable();
	}
}
