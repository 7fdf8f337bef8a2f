using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
	//**********************************************************************
	/// <summary>
	/// Provides an ICrypto implementation which uses CryptoAPI.
	/// </summary>
	public class CSPCrypto : ICrypto
	{
		const int DEF_PKX_ALGID = (int)Enumerations.AlgorithmIdentifier.CALG_RSA_KEYX;
		const int DEF_PKS_ALGID = (int)Enumerations.AlgorithmIdentifier.CALG_RSA_SIGN;
		// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
		const int ASN_ENCODING_TYPE = 0x00010001;
		private ESymAlgorithm symAlgorithm = ESymAlgorithm.RC4;
		private EHashSignAlgorithm hashSignAlgorithm = EHashSignAlgorithm.RSA_SHA1;
		private int provider = 0;
		private int foreignKey = 0;
		private CryptoBlob foreignKeyBlob = null;
		private int keySymmetric = 0;
		private int hash = 0;
		private int keySpecification = 0;

		//*****************************************************************
		/// <summary>
		/// Initializes a new instance of the <see cref="CSPCrypto"/> class.
		/// </summary>
		/// <param name="provHandle">A CSP handle.</param>
		/// <param name="keySpec">A key pair specification containing exportable private keys.</param>
		/// <exception cref="T:System.Exception">Thrown when AddRef failed on the CSP.</exception>
		public CSPCrypto(Int32 provHandle, Int32 keySpec)
		{
			this.provider = provHandle;

			Boolean Res = Advapi32.CryptContextAddRef(this.provider);
			if (Res == false)
			{
				int Err = Marshal.GetLastWin32Error();
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_CSPCrypto_ErrorAddReference);
			}

			this.keySpecification = keySpec;
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes an instance of the <see cref="CSPCrypto"/> class.
		/// </summary>
		~CSPCrypto()
		{
			if (this.hash != 0)
			{
				Advapi32.CryptDestroyHash(this.hash);
			}
			if (this.foreignKey != 0)
			{
				Advapi32.CryptDestroyKey(this.foreignKey);
			}
			if (this.keySymmetric != 0)
			{
				Advapi32.CryptDestroyKey(this.keySymmetric);
			}
			Advapi32.CryptReleaseContext(this.provider);
		}

		//*********************************************************************
		/// <summary>
		/// Returns the public key part of the current key pair.
		/// </summary>
		public ICryptoBlob MyPublicKey
		{
			get
			{
				if (keySpecification == 0)
				{
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_NoPublicKey);
				}

				//determine the size of the SPKI blob
				int pkiSize = 0;
				Boolean Res = Crypt32.CryptExportPublicKeyInfo(provider, keySpecification, ASN_ENCODING_TYPE, IntPtr.Zero, ref pkiSize);
				if (Res == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ErrorExportPublicKeyInfo_First);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ExceptionExportPublicKeyInfo);
				}

				//alocate memory
				ManagedPointer pkiBuffer = new ManagedPointer(pkiSize, typeof(byte));

				//export the SPKI
				Res = Crypt32.CryptExportPublicKeyInfo(provider, keySpecification, ASN_ENCODING_TYPE, pkiBuffer.Pointer, ref pkiSize);
				if (Res == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ErrorExportPublicKeyInfo_Second);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ExceptionExportPublicKeyInfo);
				}

				//determine the size of the encoded PKI structure
				Res = Crypt32.CryptEncodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkiBuffer.Pointer, IntPtr.Zero, ref pkiSize);
				if (Res == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ErrorEncodeObject_First);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ExceptionEncodeObject);
				}

				//alocate memory
				ManagedPointer encodedPkiBuffer = new ManagedPointer(pkiSize, typeof(byte));

				//encode the PKI structure
				Res = Crypt32.CryptEncodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkiBuffer.Pointer, encodedPkiBuffer.Pointer, ref pkiSize);
				if (Res == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ErrorEncodeObject_Second);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_MyPublicKey_ExceptionEncodeObject);
				}

				//create blob
				return CryptoBlob.CreateObject(encodedPkiBuffer.GetBytes());
			}
		}

		//*****************************************************************
		/// <summary>
		/// Gets or sets the the other party (foreign) public key.
		/// </summary>
		/// <value>The other public key.</value>
		/// <exception cref="T:System.Exception">Thrown from the <c>get_OtherPublicKey</c> method when the key isn't set.</exception>
		public ICryptoBlob OtherPublicKey
		{
			get
			{
				if (foreignKeyBlob == null)
				{
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_OtherPublicKey_ExceptionForeignPublicKeyBlobIsNull);
				}
				else
				{
					return this.foreignKeyBlob;
				}
			}
			set
			{
				this.SetOtherPublicKey(value.ByteArray);
			}
		}

		//*****************************************************************
		/// <summary>
		/// Gets or sets the symmetric encryption algorithm.
		/// </summary>
		/// <value>One of ESymAlgorithm.</value>
		/// <exception cref="T:System.Exception">Thrown when an unsupported algorithm is used.</exception>
		public ESymAlgorithm SymAlgorithm
		{
			get
			{
				return this.symAlgorithm;
			}
			set
			{
				Enumerations.AlgorithmIdentifier symAlgorithmId = GetSymAlgorithmId(value);
				if (IsAlgorithmSupported(symAlgorithmId) == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_SymAlgorithm_ErrorNotSupported);
					throw new Exception(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_SymAlgorithm_ExceptionNotSupported, value.ToString()));
				}
				this.symAlgorithm = value;
			}
		}

		//*****************************************************************
		/// <summary>
		/// Gets or sets the asymmetric signature and hashing algorithm.
		/// </summary>
		/// <value>One of EHashSignAlgorithm.</value>
		public EHashSignAlgorithm SignAlgorithm
		{
			get
			{
				return this.hashSignAlgorithm;
			}
			set
			{
				//no check here because with CAPI this only selects the hash algorithm
				this.hashSignAlgorithm = value;
			}
		}

		//*****************************************************************
		/// <summary>
		/// Gets or sets the asymmetric key wrapping algorithm.
		/// </summary>
		/// <value>One of EKeyWrapAlgorithm.</value>
		/// <exception cref="T:System.Exception">Thrown when an unsupported algorithm is used.</exception>
		public EKeyWrapAlgorithm KeyWrapAlgorithm
		{
			get
			{
				return EKeyWrapAlgorithm.RSAEncryption;
			}
			set
			{
				if (value != EKeyWrapAlgorithm.RSAEncryption)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_KeyWrapAlgorithm_ErrorNotSupported);
					throw new Exception(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_KeyWrapAlgorithm_ExceptionNotSupported, value.ToString()));
				}
			}
		}


		//*****************************************************************
		/// <summary>
		/// Generates a random symmetric key.
		/// </summary>
		/// <exception cref="T:System.Exception">Thrown when key generator failed.</exception>
		public void GenerateSymKey()
		{
			Enumerations.AlgorithmIdentifier algId = GetSymAlgorithmId();
			int hKey = 0;
			// CRYPT_EXPORTABLE | CRYPT_NO_SALT
			Boolean Res = Advapi32.CryptGenKey(provider, (int)algId, 0x11, ref hKey);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_GenerateSymKey_ErrorCryptGenKey);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_GenerateSymKey_ExceptionCryptGenKey);
			}

			if (this.symAlgorithm == ESymAlgorithm.RC2_CBC)
			{
				int dataSize = 4;
				ManagedPointer param = new ManagedPointer(1, typeof(int));

				Boolean retValue = Advapi32.CryptGetKeyParam(hKey, Enumerations.KeyParamQuery.KP_KEYLEN, param.Pointer, ref dataSize);
				if (retValue == true)
				{
					Advapi32.CryptSetKeyParam(hKey, Enumerations.KeyParamQuery.KP_EFFECTIVE_KEYLEN, param.Pointer, 0);
				}
				else
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_GenerateSymKey_ErrorCryptSetKeyParam);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_GenerateSymKey_ExceptionCryptSetKeyParam);
				}
			}

			if (this.keySymmetric != 0)
			{
				Advapi32.CryptDestroyKey(this.keySymmetric);
			}
			this.keySymmetric = hKey;
		}

		public ICryptoBlob WrapSymKey()
		{
			if (this.foreignKey == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_NoForeignKey);
			}

			if (this.keySymmetric == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_NoSymmetricKey);
			}

			int exportedKeyLength = 0;

			//determine the size of the encoded SK
			Boolean Res = Advapi32.CryptExportKey(this.keySymmetric, this.foreignKey, Enumerations.KeyBlobType.SIMPLEBLOB, 0, IntPtr.Zero, ref exportedKeyLength);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_ErrorCryptExportKey_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_ExceptionCryptExportKey);
			}
			//allocate memory
			ManagedPointer pkexportedKey = new ManagedPointer(exportedKeyLength, typeof(byte));

			//export the encoded SK
			Res = Advapi32.CryptExportKey(this.keySymmetric, this.foreignKey, Enumerations.KeyBlobType.SIMPLEBLOB, 0, pkexportedKey.Pointer, ref exportedKeyLength);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_ErrorCryptExportKey_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_WrapSymKey_ExceptionCryptExportKey);
			}

			//create blob
			ICryptoBlob SimpleBlob = CryptoBlob.CreateObject(pkexportedKey.GetBytes());
			int headerLength = Marshal.SizeOf(typeof(Structures.SimpleBlobHeader));

			//copy only encrypted part of simple blob, without the header (which is constant fro RSA)
			byte[] retVal = new byte[SimpleBlob.ByteArray.Length - headerLength];
			Array.Copy(SimpleBlob.ByteArray, headerLength, retVal, 0, SimpleBlob.ByteArray.Length - headerLength);
			Util.ByteArrayReverse(retVal);

			return CryptoBlob.CreateObject(retVal);
		}

		public void UnwrapSymKey(ICryptoBlob key)
		{
			if (this.keySpecification == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_UnwrapSymKey_VerifyContextOnly);
			}

			//place the key in simple blob. First, reverse it to MS format (bytes raversed)
			byte[] simpleBlobData = key.ByteArray;
			Util.ByteArrayReverse(simpleBlobData);

			//copy encrypted payload to proper position in the future blob
			int headerLen = Marshal.SizeOf(typeof(Structures.SimpleBlobHeader));
			byte[] simpleBlob = new byte[(key.ByteArray.Length + headerLen)];
			Array.Copy(simpleBlobData, 0, simpleBlob, headerLen, key.ByteArray.Length);

			//create blob header
			Enumerations.AlgorithmIdentifier symKeyAlgId = GetSymAlgorithmId();
			Structures.SimpleBlobHeader hdr = new Structures.SimpleBlobHeader();
			hdr.blobHeader.bType = (byte)Enumerations.KeyBlobType.SIMPLEBLOB;
			hdr.blobHeader.bVersion = Constants.CUR_BLOB_VERSION;
			hdr.blobHeader.reserved = 0;
			hdr.blobHeader.aiKeyAlg = (uint)symKeyAlgId;
			hdr.algid = DEF_PKX_ALGID;

			ManagedPointer pHdr = new ManagedPointer(Marshal.SizeOf(typeof(Structures.SimpleBlobHeader)), typeof(byte));
			Marshal.StructureToPtr(hdr, pHdr.Pointer, false);

			//copy it in the blob
			byte[] bHeader = pHdr.GetBytes();
			Array.Copy(bHeader, 0, simpleBlob, 0, bHeader.Length);

			//get a reference to the private key
			int priKey = 0;
			Boolean Res = Advapi32.CryptGetUserKey(provider, keySpecification, ref priKey);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_UnwrapSymKey_ErrorCryptGetUserKey);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_UnwrapSymKey_ExceptionCryptGetUserKey);
			}
			int sessionKey = 0;

			//import the session key
			ManagedPointer pkSimpleBlob = new ManagedPointer(simpleBlob.Length, typeof(byte));
			pkSimpleBlob.SetContents(simpleBlob);
			// CRYPT_NO_SALT
			Res = Advapi32.CryptImportKey(provider, pkSimpleBlob.Pointer, simpleBlob.Length, priKey, 0x10, ref sessionKey);
			if (Res == false)
			{
				//get the error callback message
				int intResult = Marshal.GetLastWin32Error();

				Advapi32.CryptDestroyKey(priKey);
				Debug.WriteLine(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_UnwrapSymKey_ErrorCryptImportKey, intResult.ToString()));
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_UnwrapSymKey_ExceptionCryptImportKey);
			}
			Advapi32.CryptDestroyKey(priKey);
			if (this.keySymmetric != 0)
			{
				Advapi32.CryptDestroyKey(this.keySymmetric);
			}
			this.keySymmetric = sessionKey;
		}

		//*****************************************************************
		/// <summary>
		/// Encrypts the specified plain text.
		/// </summary>
		/// <param name="plainText">A plain text to encrypt.</param>
		/// <param name="final">True for the final block.</param>
		/// <returns>The encrypted blob.</returns>
		/// <exception cref="T:System.Exception">Thrown when no symmetric key is set or encryption failed.</exception>
		public ICryptoBlob Encrypt(ICryptoBlob plainText, bool final)
		{
			if (this.keySymmetric == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Encrypt_NoSymmetricKey);
			}

			byte[] tmpMessage = plainText.ByteArray;
			int encryptedLen = tmpMessage.Length;

			//calculate encrypted data length
			Boolean Res = Advapi32.CryptEncrypt(this.keySymmetric, 0, final, 0, IntPtr.Zero, ref encryptedLen, 0);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Encrypt_ErrorCryptEncrypt_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Encrypt_ExceptionCryptEncrypt);
			}

			//copy message into separate buffer
			byte[] tmpbuffer = new byte[encryptedLen];
			Array.Copy(tmpMessage, tmpbuffer, tmpMessage.Length);

			//encrypt data
			ManagedPointer pkEncryptedBuffer = new ManagedPointer(tmpbuffer.Length, typeof(byte));
			pkEncryptedBuffer.SetContents(tmpbuffer);

			int messageLen = tmpMessage.Length;
			Res = Advapi32.CryptEncrypt(this.keySymmetric, 0, final, 0, pkEncryptedBuffer.Pointer, ref messageLen, encryptedLen);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Encrypt_ErrorCryptEncrypt_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Encrypt_ExceptionCryptEncrypt);
			}

			//create encrypted blob
			pkEncryptedBuffer.Size = messageLen;
			return CryptoBlob.CreateObject(pkEncryptedBuffer.GetBytes());
		}

		//*****************************************************************
		/// <summary>
		/// Decrypts the specified cipher text.
		/// </summary>
		/// <param name="cipherText">A cipher text to decrypt.</param>
		/// <param name="final">True for the final block.</param>
		/// <returns>The decrypted blob, or null when <c>cipherText</c> is empty.</returns>
		/// <exception cref="T:System.Exception">Thrown when no symmetric key is set or decryption failed.</exception>
		public ICryptoBlob Decrypt(ICryptoBlob cipherText, bool final)
		{
			if (this.keySymmetric == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Decrypt_NoSymmetricKey);
			}

			byte[] tmpMessage = cipherText.ByteArray;
			int messageLen = tmpMessage.Length;

			if (messageLen > 0)
			{
				ManagedPointer pkMessageBuffer = new ManagedPointer(messageLen, typeof(byte));
				pkMessageBuffer.SetContents(tmpMessage);

				//decrypt data
				Boolean Res = Advapi32.CryptDecrypt(this.keySymmetric, 0, final, 0, pkMessageBuffer.Pointer, ref messageLen);
				if (Res == false)
				{
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Decrypt_ErrorCryptDecrypt);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Decrypt_ExceptionCryptDecrypt);
				}

				//create blob
				pkMessageBuffer.Size = messageLen;
				return CryptoBlob.CreateObject(pkMessageBuffer.GetBytes());
			}
			
			return null;
		}

		//*****************************************************************
		/// <summary>
		/// Begins the hash synthesis using the currently selected hash algorithm.
		/// </summary>
		public void HashBegin()
		{
			BeginHash();
		}

		//*****************************************************************
		/// <summary>
		/// Updates the hash synthesis.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		public void HashUpdate(ICryptoBlob data)
		{
			UpdateHash(data);
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes the hash synthesis.
		/// </summary>
		/// <returns>The resulting hash blob.</returns>
		/// <exception cref="T:System.Exception">Thrown when no hash is calculated so far.</exception>
		public ICryptoBlob HashFinal()
		{
			if (this.hash == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_HashFinal_NoHash);
			}

			int size = 0;
			Boolean Res = Advapi32.CryptGetHashParam(this.hash, Document.Signer.API.Enumerations.HashParameters.HP_HASHVAL, IntPtr.Zero, ref size, 0);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_HashFinal_ErrorCryptGetHashParam_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_HashFinal_ExceptionCryptGetHashParam);
			}

			//allocate memory
			ManagedPointer pkHashValue = new ManagedPointer(size, typeof(byte));
			Res = Advapi32.CryptGetHashParam(this.hash, Document.Signer.API.Enumerations.HashParameters.HP_HASHVAL, pkHashValue.Pointer, ref size, 0);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_HashFinal_ErrorCryptGetHashParam_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_HashFinal_ExceptionCryptGetHashParam);
			}

			pkHashValue.Size = size;

			//create hash blob
			ICryptoBlob hashValue = CryptoBlob.CreateObject(pkHashValue.GetBytes());

			//destroy hash object
			Advapi32.CryptDestroyHash(this.hash);
			this.hash = 0;

			return hashValue;
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes the hash synthesis and signs.
		/// </summary>
		/// <returns>The resulting signature blob.</returns>
		/// <exception cref="T:System.Exception">Thrown when no hash is calculated so far.</exception>
		public ICryptoBlob SignFinal()
		{
			return FinalHashAndSign();
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes the hash synthesis and verify the signature.
		/// </summary>
		/// <param name="signature">A blob containing the signature to verify.</param>
		/// <returns><c>True</c> if the signature is a valid one, <c>False</c> otherwise.</returns>
		/// <exception cref="T:System.Exception">Thrown when no hash is calculated so far.</exception>
		public Boolean VerifyFinal(ICryptoBlob signature)
		{
			return FinalHashAndVerify(signature);
		}

		//*****************************************************************
		/// <summary>
		/// Hashes the specified data using currently selected hash algorithm.
		/// </summary>
		/// <param name="data">A blob containing the data to hash.</param>
		/// <returns>The blob containing the hash.</returns>
		public ICryptoBlob Hash(ICryptoBlob data)
		{
			BeginHash();
			UpdateHash(data);
			ICryptoBlob hash = FinalHash();
			if (this.hash != 0)
			{
				Advapi32.CryptDestroyHash(this.hash);
				this.hash = 0;
			}

			return hash;
		}

		//*****************************************************************
		/// <summary>
		/// Signs the specified data using current private key.
		/// </summary>
		/// <param name="data">Data to be hashed and signed.</param>
		/// <returns>The signature.</returns>
		/// <exception cref="T:System.Exception">Thrown when no valid private key is associated with this instance.</exception>
		public ICryptoBlob Sign(ICryptoBlob data)
		{
			//use current algorithms to sign the data
			BeginHash();
			UpdateHash(data);
			ICryptoBlob signature = FinalHashAndSign();
			if (this.hash != 0)
			{
				Advapi32.CryptDestroyHash(this.hash);
				this.hash = 0;
			}

			return signature;
		}

		//*****************************************************************
		/// <summary>
		/// Verifies the specified signature generated for specified data.
		/// </summary>
		/// <param name="data">A data for which signature was generated.</param>
		/// <param name="signature">A signature to verify.</param>
		/// <returns>True if signature is valid one, false otherwise.</returns>
		/// <exception cref="T:System.Exception">Thrown when no public key is associated with this instance or the hashing algorithm is unsupported.</exception>
		public Boolean Verify(ICryptoBlob data, ICryptoBlob signature)
		{
			BeginHash();
			UpdateHash(data);
			Boolean retValue = FinalHashAndVerify(signature);
			if (this.hash != 0)
			{
				Advapi32.CryptDestroyHash(this.hash);
				this.hash = 0;
			}

			return retValue;
		}

		//*********************************************************************
		/// <summary>
		/// Returns the certificate containing the public key part of the current key pair.
		/// </summary>
		/// <value>The certificate.</value>
		/// <exception cref="T:System.Exception">Thrown when current object was created for verification only or when any other error occurs.</exception>
		public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate
		{
			get
			{
				if (this.keySpecification == 0)
				{
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_VerifyContextOnly);
				}

				int priKey = 0;
				IntPtr pCertContext = IntPtr.Zero;
				try
				{
					Boolean Res = Advapi32.CryptGetUserKey(this.provider, this.keySpecification, ref priKey);
					if (Res == false)
					{
						Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ErrorCryptGetUserKey);
						throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ExceptionCryptGetUserKey);
					}

					int size = 0;
					Res = Advapi32.CryptGetKeyParam(priKey, (int)Document.Signer.API.Enumerations.KeyParamQuery.KP_CERTIFICATE, (byte[])null, ref size, 0);
					if (Res == false)
					{
						int lastError = Marshal.GetLastWin32Error();

						Advapi32.CryptDestroyKey(priKey);
						priKey = 0;
						Debug.WriteLine(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ErrorCryptGetKeyParam_First, lastError.ToString()));
						throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ExceptionCryptGetKeyParam);
					}

					ManagedPointer encCertBlob = new ManagedPointer(size, typeof(byte));
					Res = Advapi32.CryptGetKeyParam(priKey, Document.Signer.API.Enumerations.KeyParamQuery.KP_CERTIFICATE, encCertBlob.Pointer, ref size);
					if (Res == false)
					{
						Advapi32.CryptDestroyKey(priKey);
						priKey = 0;
						Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ErrorCryptGetKeyParam_Second);
						throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ExceptionCryptGetKeyParam);
					}

					Advapi32.CryptDestroyKey(priKey);
					priKey = 0;

					//create certificate
					pCertContext = Crypt32.CertCreateCertificateContext(ASN_ENCODING_TYPE, encCertBlob.Pointer, size);
					if (pCertContext == IntPtr.Zero)
					{
						Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ErrorCertCreateCertificateContext);
						throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_ExceptionCertCreateCertificateContext);
					}

					//get certificate
					Structures.CERT_CONTEXT cc = (Structures.CERT_CONTEXT)Marshal.PtrToStructure(pCertContext, typeof(Structures.CERT_CONTEXT));
					X509Certificate2 retCert = new X509Certificate2(pCertContext);
					Crypt32.CertFreeCertificateContext(pCertContext);

					return retCert;
				}
				catch (Exception e)
				{
					if (pCertContext != IntPtr.Zero) Crypt32.CertFreeCertificateContext(pCertContext);
					if (priKey != 0) Advapi32.CryptDestroyKey(priKey);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_Certificate_Exception, e);
				}
			}
		}

		//*****************************************************************
		/// <summary>
		/// Gets a value indicating whether this instance has private key.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance has private key; otherwise, <c>false</c>.
		/// </value>
		/// <exception cref="T:System.Exception">Thrown when any error occurs.</exception>
		public bool KeyPairPresent
		{
			get
			{
				if (this.keySpecification == 0)
				{
					return false;
				}
				int priKey = 0;
				Boolean Res = Advapi32.CryptGetUserKey(provider, keySpecification, ref priKey);
				if (Res == false)
				{
					int result = Marshal.GetLastWin32Error();
					if (result == Constants.NTE_NO_KEY)
						return false;
					Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_KeyPairPresent_ErrorCryptGetUserKey);
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_KeyPairPresent_ExceptionCryptGetUserKey);
				}
				Advapi32.CryptDestroyKey(priKey);
				return true;
			}
		}

		//*****************************************************************
		/// <summary>
		/// Generates random sequence of bytes.
		/// </summary>
		/// <param name="length">Length of the random sequence to return.</param>
		/// <returns>The random sequence.</returns>
		/// <exception cref="T:System.ArgumentException">The length argument is negaitve.</exception>
		public ICryptoBlob GenRandom(int length)
		{
			if (length < 0)
			{
				throw new System.ArgumentException(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_GenRandom_InvalidLength, length.ToString()));
			}

			ManagedPointer pkRndBuffer = new ManagedPointer(length, typeof(byte));

			Boolean Res = Advapi32.CryptGenRandom(provider, length, pkRndBuffer.Pointer);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_GenRandom_ErrorCryptGenRandom);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_GenRandom_ExceptionCryptGenRandom);
			}

			return CryptoBlob.CreateObject(pkRndBuffer.GetBytes());
		}

		#region Private Methods

		//*****************************************************************
		/// <summary>
		/// Sets the other party (foreign) public key.
		/// </summary>
		/// <param name="key">A blob containing the foreign public key.</param>
		/// <exception cref="T:System.Exception">Thrown when SPKI structure cannot be decoded.</exception>
		private void SetOtherPublicKey(byte[] key)
		{
			ManagedPointer pkKeyBuffer = new ManagedPointer(key.Length, typeof(byte));
			pkKeyBuffer.SetContents(key);
			SetOtherPublicKey(pkKeyBuffer);
		}

		private void SetOtherPublicKey(ManagedPointer key)
		{
			ManagedPointer pkKeyBuffer = key;

			int encodedSize = 0;
			Boolean Res = Crypt32.CryptDecodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkKeyBuffer.Pointer, pkKeyBuffer.Size, 0, IntPtr.Zero, ref encodedSize);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ErrorCryptDecodeObject_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ExceptionCryptDecodeObject);
			}

			ManagedPointer pkEncodedBuffer = new ManagedPointer(encodedSize, typeof(byte));

			Res = Crypt32.CryptDecodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkKeyBuffer.Pointer, pkKeyBuffer.Size, 0, pkEncodedBuffer.Pointer, ref encodedSize);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ErrorCryptDecodeObject_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ExceptionCryptDecodeObject);
			}

			//import the RSA key
			int tmpForeignPublicKey = 0;
			Res = Crypt32.CryptImportPublicKeyInfo(provider, ASN_ENCODING_TYPE, pkEncodedBuffer.Pointer, ref tmpForeignPublicKey);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ErrorCryptImportPublicKeyInfo);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_SetOtherPublicKey_ExceptionCryptImportPublicKeyInfo);
			}

			if (this.foreignKey != 0)
			{
				Advapi32.CryptDestroyKey(this.foreignKey);
			}

			this.foreignKey = tmpForeignPublicKey;
			this.foreignKeyBlob = CryptoBlob.CreateObject(pkKeyBuffer.GetBytes());
		}

		/// <summary>
		/// Gets the ID of current symmetric algorithm.
		/// </summary>
		/// <returns>Enumerations.AlgorithmIdentifier.</returns>
		private Enumerations.AlgorithmIdentifier GetSymAlgorithmId()
		{
			return GetSymAlgorithmId(symAlgorithm);
		}

		/// <summary>
		/// Gets the ID of specified symmetric algorithm.
		/// </summary>
		/// <param name="SymAlgorithm">ESymAlgorithm.</param>
		/// <returns>Enumerations.AlgorithmIdentifier.</returns>
		private Enumerations.AlgorithmIdentifier GetSymAlgorithmId(ESymAlgorithm SymAlgorithm)
		{
			switch (SymAlgorithm)
			{
				case ESymAlgorithm.RC2_CBC:
					return Enumerations.AlgorithmIdentifier.CALG_RC2;
				case ESymAlgorithm.RC4:
					return Enumerations.AlgorithmIdentifier.CALG_RC4;
				case ESymAlgorithm.DES_CBC:
					return Enumerations.AlgorithmIdentifier.CALG_DES;
				case ESymAlgorithm.DES3_CBC:
					return Enumerations.AlgorithmIdentifier.CALG_3DES;
				default:
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_GetSymAlgorithmId_InvalidAlgorithm);
			}
		}

		/// <summary>
		/// Gets the hash algorithm as specified by current HashSignAlgorithm.
		/// </summary>
		/// <returns>AlgorithmIdentifier.</returns>
		private Enumerations.AlgorithmIdentifier GetHashAlgorithmParams()
		{
			return GetHashAlgorithmParams(hashSignAlgorithm);
		}

		/// <summary>
		/// Gets the hash algorithm as specified by specified HashSignAlgorithm.
		/// </summary>
		/// <param name="HashSignAlgorithm">EHashSignAlgorithm.</param>
		/// <returns>AlgorithmIdentifier.</returns>
		private Enumerations.AlgorithmIdentifier GetHashAlgorithmParams(EHashSignAlgorithm HashSignAlgorithm)
		{
			switch (HashSignAlgorithm)
			{
				case EHashSignAlgorithm.RSA_MD2:
					return Enumerations.AlgorithmIdentifier.CALG_MD2;
				case EHashSignAlgorithm.RSA_MD5:
					return Enumerations.AlgorithmIdentifier.CALG_MD5;
				case EHashSignAlgorithm.RSA_SHA1:
					return Enumerations.AlgorithmIdentifier.CALG_SHA;
				default:
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_GetHashAlgorithmParams_InvalidHashParams);
			}
		}

		private void BeginHash()
		{
			Enumerations.AlgorithmIdentifier algId = GetHashAlgorithmParams();

			int hHash = 0;
			Boolean Res = Advapi32.CryptCreateHash(provider, algId, 0, ref hHash);
			if (Res == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_BeginHash_ErrorCryptCreateHash);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_BeginHash_ExceptionCryptCreateHash);
			}

			if (this.hash != 0)
			{
				Advapi32.CryptDestroyHash(this.hash);
			}
			this.hash = hHash;
		}

		private void UpdateHash(ICryptoBlob data)
		{
			if (this.hash == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_UpdateHash_NoHash);
			}

			byte[] tmpData = data.ByteArray;
			ManagedPointer pkData = new ManagedPointer(tmpData.Length, typeof(byte));
			pkData.SetContents(tmpData);

			Boolean retValue = Advapi32.CryptHashData(this.hash, pkData.Pointer, pkData.Size, 0);
			if (retValue == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_UpdateHash_ErrorCryptHashData);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_UpdateHash_ExceptionCryptHashData);
			}
		}

		private ICryptoBlob FinalHash()
		{
			return HashFinal();
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes the hash and generates PKCS#1 v1.5 signature.
		/// </summary>
		/// <returns>The signature.</returns>
		/// <exception cref="T:System.Exception">Thrown when no valid private key is associated with this instance.</exception>
		private ICryptoBlob FinalHashAndSign()
		{
			if (this.hash == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_NoHash);
			}
			if (this.keySpecification == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_VerifyContextOnly);
			}

			int size = 0;
			Boolean retValue = Advapi32.CryptSignHash(hash, this.keySpecification, 0, IntPtr.Zero, ref size);
			if (retValue == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_ErrorCryptSignHash_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_ExceptionCryptSignHash);
			}

			ManagedPointer signatureBlob = new ManagedPointer(size, typeof(byte));
			retValue = Advapi32.CryptSignHash(hash, this.keySpecification, 0, signatureBlob.Pointer, ref size);
			if (retValue == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_ErrorCryptSignHash_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndSign_ExceptionCryptSignHash);
			}
			signatureBlob.Size = size;

			byte[] retVal = signatureBlob.GetBytes();
			Util.ByteArrayReverse(retVal);

			ICryptoBlob Signature = CryptoBlob.CreateObject(retVal);

			Advapi32.CryptDestroyHash(hash);
			this.hash = 0;

			return Signature;
		}

		//*****************************************************************
		/// <summary>
		/// Finalizes the hash and verifies PKCS#1 v1.5 signature.
		/// </summary>
		/// <param name="signatureBlob">A signature blob to verify.</param>
		/// <returns><c>True</c> if signature is a valid one, <c>False</c> otherwise.</returns>
		/// <exception cref="T:System.Exception">Thrown when no public key is associated with this instance.</exception>
		private Boolean FinalHashAndVerify(ICryptoBlob signatureBlob)
		{
			if (this.foreignKey == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndVerify_NoForeignKey);
			}
			if (this.hash == 0)
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndVerify_NoHash);
			}

			byte[] tmpSignature = signatureBlob.ByteArray;
			Util.ByteArrayReverse(tmpSignature);
			ManagedPointer pkSignature = new ManagedPointer(tmpSignature.Length, typeof(byte));
			pkSignature.SetContents(tmpSignature);

			int result = 0;
			Boolean retValue = Advapi32.CryptVerifySignature(hash, pkSignature.Pointer, pkSignature.Size, this.foreignKey, 0);
			if (retValue == false)
			{
				result = Marshal.GetLastWin32Error();
				Debug.WriteLine(string.Format(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndVerify_ErrorCryptVerifySignature, result.ToString()));
				if (result != Constants.NTE_BAD_SIGNATURE)
				{
					throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndVerify_ExceptionCryptVerifySignature);
				}
			}

			Advapi32.CryptDestroyHash(hash);
			this.hash = 0;

			if (result == Constants.ERROR_SUCCESS)
			{
				return true;
			}
			else if (result == Constants.NTE_BAD_SIGNATURE)
			{
				return false;
			}
			else
			{
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_FinalHashAndVerify_Exception);
			}
		}

		//*****************************************************************
		/// <summary>
		/// Determines whether specified algorithm is supported by the provider.
		/// </summary>
		/// <param name="algid">The algrithm identifier to check.</param>
		/// <returns>
		/// 	<c>true</c> if specified algorithm is supported; otherwise, <c>false</c>.
		/// </returns>
		private bool IsAlgorithmSupported(Enumerations.AlgorithmIdentifier algid)
		{
			int dataLength = Marshal.SizeOf(typeof(Structures.PROV_ENUMALGS));
			Enumerations.GetParamFlags flags = Enumerations.GetParamFlags.CRYPT_FIRST;

			IntPtr pEnum = Marshal.AllocCoTaskMem(dataLength);
			try
			{
				while (Advapi32.CryptGetProvParam(provider, Enumerations.GetParamTypes.PP_ENUMALGS, pEnum, ref dataLength, flags) == true)
				{
					Structures.PROV_ENUMALGS pkAlg = (Structures.PROV_ENUMALGS)Marshal.PtrToStructure(pEnum, typeof(Structures.PROV_ENUMALGS));
					if (pkAlg.aiAlgid == (uint)algid)
					{
						return true;
					}
					flags = Enumerations.GetParamFlags.NONE;
				}
			}
			finally
			{
				Marshal.FreeCoTaskMem(pEnum);
			}
			return false;
		}

		//*****************************************************************
		/// <summary>
		/// Extracts the binary public key part from the passed Simple Public Key Info (SPKI) structure containing it.
		/// </summary>
		/// <param name="blob">The blob containing the whole SPKI structure.</param>
		/// <returns>The public key buffer (in native format).</returns>
		/// <exception cref="T:System.Exception">Thrown when SPKI structure cannot be decoded.</exception>
		internal static byte[] ExtractPublicKey(ICryptoBlob blob)
		{
			byte[] tmpKeyInfo = blob.ByteArray;
			ManagedPointer pkKeyInfo = new ManagedPointer(tmpKeyInfo.Length, typeof(byte));
			pkKeyInfo.SetContents(tmpKeyInfo);

			int encodedSize = 0;
			Boolean retValue = Crypt32.CryptDecodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkKeyInfo.Pointer, pkKeyInfo.Size, 0, IntPtr.Zero, ref encodedSize);
			string errorMessage = Util.GetWin32ErrorMessage();
			if (retValue == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_ExtractPublicKey_ErrorCryptDecodeObject_First);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_ExtractPublicKey_ExceptionCryptDecodeObject);
			}

			// Allocate memory for the key info
			ManagedPointer pkEncodedBuffer = new ManagedPointer(encodedSize, typeof(byte));

			// Decoding of cert public key information
			retValue = Crypt32.CryptDecodeObject(ASN_ENCODING_TYPE, Window.Constants.X509_PUBLIC_KEY_INFO, pkKeyInfo.Pointer, pkKeyInfo.Size, 0, pkEncodedBuffer.Pointer, ref encodedSize);
			if (retValue == false)
			{
				Debug.WriteLine(Document.Signer.API.Properties.Strings.CSPCrypto_ExtractPublicKey_ErrorCryptDecodeObject_Second);
				throw new Exception(Document.Signer.API.Properties.Strings.CSPCrypto_ExtractPublicKey_ExceptionCryptDecodeObject);
			}

			pkEncodedBuffer.Size = encodedSize;
			// The returned structure points into this buffer, so it is kept (never freed).
			GC.SuppressFinalize(pkEncodedBuffer);
			return pkEncodedBuffer.GetBytes();
		}

		private static IntPtr StringToAnsiPtr(string s)
		{
			byte[] b = new byte[(s.Length + 1)];
			Encoding.ASCII.GetBytes(s, 0, s.Length, b, 0);

			ManagedPointer pkAnsiString = new ManagedPointer(b.Length, typeof(byte));
			Marshal.Copy(b, 0, pkAnsiString.Pointer, b.Length);

			return pkAnsiString.Pointer;
		}
		#endregion //Private Methods
	}
	//**********************************************************************
}
