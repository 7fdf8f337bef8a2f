/*
 * Holds managed layouts of native structures for PC/SC smart-card calls, CryptoAPI certificate and
 * key data, and PKCS#11 token queries, so they can cross P/Invoke. The CreateAttribute overloads
 * build PKCS#11 attribute entries whose values sit in ManagedPointer buffers with finalization
 * suppressed. Those buffers therefore outlive their wrappers and are never released.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	public class Structures
	{
		// General
		[StructLayout(LayoutKind.Sequential)]
		public class SCARD_IO_REQUEST
		{
			public uint dwProtocol;
			// Protocol identifier
			public int cbPciLength;
			// Protocol Control Inf Length
			public SCARD_IO_REQUEST()
			{
				// Only dwProtocol is set explicitly; cbPciLength keeps the default of zero.
				dwProtocol = 0;
			}
		}


		// CAPI
		public struct CERT_CONTEXT
		{
			public int dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public int cbCertEncoded;
			/// <summary>
			/// pCertInfo points to native memory that can be read into the CERT_INFO layout with
			/// Marshal.PtrToStructure.
			/// </summary>
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_EXTENSION
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			/// <summary>
			/// The Boolean is marshalled as a 4-byte integer to match the Win32 BOOL.
			/// </summary>
			[MarshalAs(UnmanagedType.I4)]
			public Boolean fCritical;
			public CRYPTOAPI_BLOB Value;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_INFO
		{
			public int dwVersion;
			/// <summary>
			/// Each blob holds only a length and a pointer; the bytes stay in native memory that
			/// this structure does not own.
			/// </summary>
			public CRYPTOAPI_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPTOAPI_BLOB Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPTOAPI_BLOB Subject;
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniqueId;
			public CRYPT_BIT_BLOB SubjectUniqueId;
			/// <summary>
			/// cExtension is the number of CERT_EXTENSION entries at rgExtension; each one is read
			/// by stepping forward Marshal.SizeOf(CERT_EXTENSION) bytes.
			/// </summary>
			public int cExtension;
			public IntPtr rgExtension;
		}

		public struct CERT_PUBLIC_KEY_INFO
		{
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublicKey;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_SIGNED_CONTENT_INFO
		{
			public CRYPTOAPI_BLOB ToBeSigned;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPT_BIT_BLOB Signature;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPTOAPI_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_BIT_BLOB
		{
			public int cbData;
			public IntPtr pbData;
			/// <summary>
			/// cUnusedBits counts the unused low bits of the last byte; for example, cbData 1 with
			/// cUnusedBits 3 holds 5 meaningful bits.
			/// </summary>
			public int cUnusedBits;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct CRYPT_KEY_PROV_INFO
		{
			/// <summary>
			/// LPWStr forces UTF-16 strings for these fields, whatever CharSet.Auto chooses for the
			/// struct.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwszContainerName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwszProvName;
			public int dwProvType;
			public int dwFlags;
			public int cProvParam;
			public IntPtr rgProvParam;
			public int dwKeySpec;
		}

		public struct CRYPT_KEY_PROV_PARAM
		{
			public int dwParam;
			public IntPtr pbData;
			public int cbData;
			public int dwFlags;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct FILETIME
		{
			/// <summary>
			/// The two halves form one 64-bit count of 100-nanosecond intervals since 1601 UTC as
			/// (High &lt;&lt; 32) | Low; for example, High 1 and Low 0 gives 4294967296.
			/// </summary>
			public uint DateTimeLow;
			public uint DateTimeHigh;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PROV_ENUMALGS
		{
			public uint aiAlgid;
			public int dwBitLen;
			public int dwNameLen;
			/// <summary>
			/// No CharSet is given, so this is an inline ANSI buffer of 20 bytes; a longer name is
			/// cut to 19 characters plus the terminator.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string szName;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PUBLICKEYSTRUC
		{
			/// <summary>
			/// The fields total 1+1+2+4 = 8 bytes, with no padding.
			/// </summary>
			public byte bType;
			public byte bVersion;
			public short reserved;
			public uint aiKeyAlg;
		}

		// SCARD

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SCARD_READERSTATE
		{
			/// <summary>
			/// With CharSet.Auto this marshals as UTF-16 on Windows NT, so it must be used with the
			/// wide-character SCard functions.
			/// </summary>
			[MarshalAs(UnmanagedType.LPTStr)]
			public string szReader;
			public IntPtr pvUserData;
			public uint dwCurrentState;
			public uint dwEventState;
			public uint cbAtr;
			/// <summary>
			/// The ATR is stored inline in 36 bytes; only the first cbAtr bytes are valid.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
			public byte[] rgbAtr;
		}
		public struct SimpleBlobHeader
		{
			/// <summary>
			/// The key header is followed by the 4-byte identifier of the encrypting algorithm, 12
			/// bytes in total.
			/// </summary>
			public PUBLICKEYSTRUC blobHeader;
			public UInt32 algid;
		};

		public static CK_ATTRIBUTE CreateAttribute(UInt32 attrType, byte[] data)
		{
			CK_ATTRIBUTE attr = new CK_ATTRIBUTE();
			attr.attrType = attrType;

			// The buffer's finalizer is suppressed, so pValue stays valid after the wrapper is
			// collected; the attribute's few bytes are never freed.
			ManagedPointer buf = new ManagedPointer(data.Length, typeof(byte));
			GC.SuppressFinalize(buf);
			Marshal.Copy(data, 0, buf.Pointer, data.Length);
			attr.pValue = buf.Pointer;
			attr.ulValueLen = (uint)data.Length;
			return attr;
		}

		public static CK_ATTRIBUTE CreateAttribute(UInt32 attrType)
		{
			// A null pValue with a zero length is the PKCS#11 form for asking C_GetAttributeValue
			// to report the length of a value.
			return new CK_ATTRIBUTE
			{
				attrType = attrType,
				pValue = IntPtr.Zero,
				ulValueLen = 0
			};

		}

		public static Structures.CK_ATTRIBUTE CreateAttribute(UInt32 attrType, string data, System.Text.Encoding enc)
		{
			CK_ATTRIBUTE attr = new CK_ATTRIBUTE();
			attr.attrType = attrType;
			// The size comes from the same encoding as the bytes, so SetContents' exact-length
			// check passes; "abc" is 3 bytes in UTF-8 and 6 in UTF-16, with no terminator added.
			ManagedPointer buf = new ManagedPointer(enc.GetByteCount(data), typeof(byte));
			// As above, the buffer outlives its wrapper.
			GC.SuppressFinalize(buf);
			buf.SetContents(enc.GetBytes(data));
			attr.pValue = buf.Pointer;
			attr.ulValueLen = (uint)buf.Size;
			return attr;
		}

		public static Structures.CK_ATTRIBUTE CreateAttribute(UInt32 attrType, Int32[] data)
		{
			CK_ATTRIBUTE attr = new CK_ATTRIBUTE();
			attr.attrType = attrType;
			// Int32 elements are 4 bytes, so 3 values make a 12-byte buffer and ulValueLen is 12.
			ManagedPointer ptr = new ManagedPointer(data.Length, typeof(Int32));
			GC.SuppressFinalize(ptr);
			Marshal.Copy(data, 0, ptr.Pointer, data.Length);
			attr.pValue = ptr.Pointer;
			attr.ulValueLen = (uint)ptr.Size;
			return attr;		
		}

		// PKCS11
		#region PKCS#11 Structures

		public struct CK_ATTRIBUTE
		{
			/// <summary>
			/// The UInt32 fields match CK_ULONG where unsigned long is 32 bits, as on Windows.
			/// </summary>
			public UInt32 attrType;
			public IntPtr pValue;
			public UInt32 ulValueLen; // in bytes
		};

		public struct CK_MECHANISM
		{
			/// <summary>
			/// pParameter points to ulParameterLen bytes of parameters for the mechanism, or is
			/// zero when the length is 0.
			/// </summary>
			public UInt32 mechanism;
			//CK_MECHANISM_TYPE 
			public IntPtr pParameter;
			// must be void* not void** 
			public UInt32 ulParameterLen;
			// in bytes 
		};

		public struct CK_SESSION_INFO
		{
			public UInt32 slotID;
			public UInt32 state;
			public UInt32 flags;
			public UInt32 ulDeviceError;
			// device-dependent error
			// code 
		};

		public struct CK_SLOT_INFO
		{
			/// <summary>
			/// PKCS#11 pads these text fields with spaces and adds no null terminator, so trailing
			/// blanks must be trimmed.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
			public Byte[] slotDescription;
			// 64 bytes 
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public Byte[] manufacturerID;
			// 32 bytes 
			public uint flags;

			// version fields are 2 unsigned chars: 
			public CK_VERSION hardwareVersion;
			public CK_VERSION firmwareVersion;
		};

		public struct CK_TOKEN_INFO
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] lbl;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] manufacturerID;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] model;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] serialNumber;
			public uint flags;
			// ulMaxSessionCount, ulSessionCount, ulMaxRwSessionCount, 
			// ulRwSessionCount, ulMaxPinLen, ulMinPinLen, ulTotalPublicMemory, 
			// ulFreePublicMemory, ulTotalPrivateMemory, ulFreePrivateMemory will be
			// CK_UNAVAILABLE_INFORMATION if the 
			// information is unavailable 

			public uint ulMaxSessionCount; // max open sessions 
			public uint ulSessionCount; // sess. now open 
			public uint ulMaxRwSessionCount; // max R/W sessions 
			public uint ulRwSessionCount; // R/W sess. now open 
			public uint ulMaxPinLen; // in bytes 
			public uint ulMinPinLen; // in bytes 
			public uint ulTotalPublicMemory; // in bytes 
			public uint ulFreePublicMemory; // in bytes 
			public uint ulTotalPrivateMemory; // in bytes 
			public uint ulFreePrivateMemory; // in bytes 
			public CK_VERSION hardwareVersion;
			public CK_VERSION firmwareVersion;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] utcTime; // time 
		};

		public struct CK_VERSION
		{
			/// <summary>
			/// For example, major 2 and minor 20 means version 2.20.
			/// </summary>
			public byte major;
			//  integer portion of version number 
			public byte minor;
			//  1/100ths of version number
		};
		#endregion
	}
}
