/*
 * Holds a CryptoAPI provider handle together with the key specification, provider name, key
 * container name and key domain that came with it, and exposes them through ICSPKeyContext.
 * Initialize adds a reference to the caller's handle so this object owns its own share of it, and
 * the finalizer releases that share. A key specification of zero marks a verification-only
 * context, which SetPIN, Destroy and the KeySpec getter reject. GetCrypto passes the same handle
 * and key specification to a CSPCrypto.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Document.Signer.API;
using System.Diagnostics;
using Document.Signer.API.Properties;


namespace Document.Signer.API
{	
	public class CSPKeyContext : ICSPKeyContext
	{
		/// <summary>
		/// Guards the finalizer: if Initialize never ran or threw before the end, no reference was
		/// added, so nothing is released.
		/// </summary>
		bool initialized = false;
		int provider = 0;
		int keySpecification = 0;
		string csp = null;
		string keyContainer = null;
		EKeyDomain keyDomain = EKeyDomain.kdCurrentUser;


		public CSPKeyContext()
		{}
		
        ~CSPKeyContext()
		{
			if (initialized)
			{
				Advapi32.CryptReleaseContext(provider);
			}
		}
		
		public void Initialize(int provider, int KeySpec, string CSP, string KeyContainer, EKeyDomain KD)
		{
			// The reference is added before any field is written, so a failure leaves the object
			// unchanged with initialized still false.
			bool succeeded = Advapi32.CryptContextAddRef(provider);
			if (! succeeded)
			{
				Debug.WriteLine(Strings.CSPKeyContext_Initialize_ErrorContextAddReference);
				throw new Exception(Strings.CSPKeyContext_Initialize_ExceptionContextAddReference);
			}
					
			this.provider = provider;
			this.keySpecification = KeySpec;
            this.csp = CSP;
            this.keyContainer = KeyContainer;
            this.keyDomain = KD;
            this.initialized = true;
			
		}

        #region ICSPKeyContext Members

        public string CSP
        {
            get { return csp; }
        }

        public string KeyContainer
        {
            get { return keyContainer; }
        }

        public EKeyDomain KeyDomain
        {
            get { return keyDomain; }
        }

        public EKeySpec KeySpec
        {
            get
            {
                // Maps the native constant to the public enum; zero (verify context) or any other
                // value throws with the raw number in the message.
                switch (this.keySpecification)
                {
                    case Advapi32.KeySpec.AT_KEYEXCHANGE:
                        return EKeySpec.ksEncryption;
                    case Advapi32.KeySpec.AT_SIGNATURE:
                        return EKeySpec.ksSignature;
                    default:
                        throw new Exception(String.Format(Strings.CSPKeyContext_KeySpec_Exception, this.keySpecification.ToString()));
                }
            }
        }

        public bool IsVerifyContext
        {
            get { return (0 == keySpecification); }
        }

        public void SetPIN(string PIN)
        {
            Enumerations.GetParamTypes pinParam;
            // The PIN parameter follows the key held: an exchange key sets the exchange PIN, a
            // signature key the signature PIN, and a verify context (zero) throws before any
            // native call.
            switch (this.keySpecification)
            {
                case Advapi32.KeySpec.AT_KEYEXCHANGE: pinParam = Enumerations.GetParamTypes.PP_KEYEXCHANGE_PIN;
                    break;
                case Advapi32.KeySpec.AT_SIGNATURE: pinParam = Enumerations.GetParamTypes.PP_SIGNATURE_PIN;
                    break;
                default:
                    throw new Exception(Strings.CSPKeyContext_SetPIN_VerifyContextOnly);
            }
            

            // Buffer size is the PIN length plus one byte for the terminating null, so "1234"
            // needs 5 bytes; ASCII gives one byte per character, so the sizes match. A null PIN
            // throws on PIN.Length.
            Document.Signer.API.ManagedPointer managedPointer = new Document.Signer.API.ManagedPointer(PIN.Length + 1, typeof(byte)); //Adaptacion a GermanCSP. añadido \0 al final de la cadena
            managedPointer.SetContents(Encoding.ASCII.GetBytes(PIN + '\0'));
            bool succeeded = Document.Signer.API.Advapi32.CryptSetProvParam(this.provider, pinParam, managedPointer.Pointer, Document.Signer.API.Enumerations.GetParamFlags.NONE);
            if (!succeeded)
            {
                Debug.WriteLine(Strings.CSPKeyContext_SetPIN_ErrorCryptSetProvParam);
                throw new Exception(Strings.CSPKeyContext_SetPIN_ExceptionCryptSetProvParam);
            }
        }

        public void Destroy()
        {
            if (0 == keySpecification)
            {
                throw new Exception(Strings.CSPKeyContext_Destroy_VerifyContextOnly);
            }
            int phProv = -1;
            // Opens a new handle on the named container with the delete-keyset flag, adding the
            // machine-keyset flag for the local machine domain; this deletes the container but
            // leaves this object's own handle untouched.
            bool succeeded = Advapi32.CryptAcquireContext(ref phProv, this.keyContainer, this.csp, Document.Signer.API.Enumerations.ProviderType.PROV_RSA_FULL, (uint)Document.Signer.API.Enumerations.KeyContainerPermissions.CRYPT_DELETEKEYSET | (keyDomain == EKeyDomain.kdLocalMachine ? (uint)Enumerations.AcquireContextFlags.CRYPT_MACHINE_KEYSET : 0u));
            if (! succeeded)
            {
                Debug.WriteLine(String.Format(Strings.CSPKeyContext_Destroy_ErrorCryptAcquireContext, keyContainer, csp));
                throw new Exception(Strings.CSPKeyContext_Destroy_ExceptionCryptAcquireContext);
            }
        }

        public ICrypto GetCrypto()
        {
            // Hands over the raw handle without adding another reference to it.
            return new CSPCrypto(this.provider, this.keySpecification);
        }


        #endregion
    }
}
