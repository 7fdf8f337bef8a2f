using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using WinSCard;
using Document.Signer.API.Properties;
using System.Security.Cryptography.X509Certificates;


namespace Document.Signer.API
{
	/// <summary>
	/// Task: Represents the class for Notifying for reader state change.
	/// </summary>
	public class SmartCardNotifier
	{
		/// <summary>
		/// Task : Owner variable of type SmartCardDetector
		/// </summary>
		private SmartCardDetector _owner;

		/// <summary>
		/// Task: Parameterised constructor.
		/// Passing SmartCardDetector object as a parameter
		/// Assigning owner SmartCardDetector object.
		/// </summary>
		public SmartCardNotifier(SmartCardDetector owner)
		{
			_owner = owner;
		}

		 /// <summary>
		/// Task:  Destructor
		/// </summary>
		~SmartCardNotifier()
		{
			if (_owner.Notifier == this)
				_owner.Notifier = null;
		}

		/// <summary>
		/// Task:  Method to check all readers 
		/// </summary>
		public void CheckReaders()
		{
			_owner.Lock();
			try
			{
				if (!_owner.Initialized)
				{
					_owner.Init();
				}
				// Task: capturing number of readers
				int readerCount = _owner.ReaderCount;
				// creating instance of SCStateInfo array with reader count 
				SCStateInfo[] scStateInfo = new SCStateInfo[readerCount];

				try
				{
					// declaring reader object
					SmartCardReader reader;

					int i = 0;
					for (i = 0; i < readerCount; i++)
					{
						reader = _owner[i];
						scStateInfo[i].sReaderName = reader.Reader;
						scStateInfo[i].nCurrentState = SCStates.Unaware;
					}

					// Checking for Status change of reader
					//      If status change exist
					if (_owner.ResMgr.GetStatusChange(0, scStateInfo))
					{
						// calling Reader states on reader retrieval
						i = 0;
						for (i = 0; i < readerCount; i++)
						{
							reader = _owner[i];
							reader.ATR = scStateInfo[i].vbATR;

							// Resolving Card type
							if ((scStateInfo[i].nEventState & (uint)SmartCardStates.Present) != 0 && (reader.ReaderState == ESmartCardReaderState.CardOut ||
								reader.ReaderState == ESmartCardReaderState.None))
							{
								// creating instance of CardRecognizer object
								//      calling ResolveCardType method resolving card type
								CardRecognizer recognizer = new CardRecognizer();
								reader.SmartCard.CardType = recognizer.ResolveCardType(reader.ATR);
							}
							reader.ResolveReaderState(scStateInfo[i].nEventState);
						}
					}
				}
				finally
				{
					// If Initialized.
					if (_owner.Initialized)
					{
						// releasing the Context
						_owner.ReleaseContext();
					}
				}
			}
			finally
			{
				// unlock owner
				_owner.Unlock();
			}
		}

		/// <summary>
		/// Task: Method to get the certificates from the smart card which is inserted.
		/// On failure writes the exception to the debug output and returns what was collected.
		/// </summary>
		/// <returns>list of type LoginInfo</returns>
		public List<LoginInfo> GetCertificates()
		{
			CertManager manager = new CertManager();
			List<LoginInfo> LstInfo = new List<LoginInfo>();
			try
			{
				X509Certificate2Collection certCol = new X509Certificate2Collection();
				_owner.Init();

				SmartCardReader reader;
				for (int i = 0; i < _owner.ReaderCount; i++)
				{
					certCol.Clear();
					reader = _owner[i];
					SCStateInfo scStateInfo = new SCStateInfo();
					scStateInfo.sReaderName = reader.Reader;
					scStateInfo.nCurrentState = SCStates.Unknown;
					if (_owner.ResMgr.GetStatusChange(0, ref scStateInfo))
					{
						if ((scStateInfo.nEventState & (uint)SmartCardStates.Present) != 0)
						{
							reader.ATR = scStateInfo.vbATR;
							certCol = Util.ListCertificates(reader.Reader, reader.ATR);
							foreach (X509Certificate2 cert in certCol)
							{
								if (!manager.IsCA(cert.RawData))
								{
									LoginInfo info = new LoginInfo(this._owner, cert, reader.Reader, reader.ATR);
									LstInfo.Add(info);
								}
							}
						}
					}
				}
				return LstInfo;
			}
			catch (Exception exc)
			{
				Debug.WriteLine(string.Format(Strings.SmartCardNotifier_GetCertificates_Exception, exc.Message));
				return LstInfo;
			}
		}

		/// <summary>
		/// Task: Method to get the certificates from the smart card which is inserted.
		/// On failure throws and logs the exceptions.
		/// </summary>
		/// <param name="reader">reader of type string</param>
		/// <returns>list of type LoginInfo</returns>
		public List<LoginInfo> GetCertificates(string reader)
		{
			//checking null
			if (string.IsNullOrEmpty(reader))
				throw new ArgumentNullException("reader");

			CertManager manager = new CertManager();
			SmartCardReader sReader = null;

			List<LoginInfo> LstInfo = new List<LoginInfo>();

			try
			{
				X509Certificate2Collection certCol = new X509Certificate2Collection();
				_owner.Init();

				sReader = _owner.Reader(reader);
				certCol.Clear();
				SCStateInfo scStateInfo = new SCStateInfo();
				scStateInfo.sReaderName = sReader.Reader;
				scStateInfo.nCurrentState = SCStates.Unknown;
				if (_owner.ResMgr.GetStatusChange(0, ref scStateInfo))
				{
					if ((scStateInfo.nEventState & (uint)SmartCardStates.Present) != 0)
					{
						sReader.ATR = scStateInfo.vbATR;
						certCol = Util.ListCertificates(sReader.Reader, sReader.ATR);
						foreach (X509Certificate2 cert in certCol)
						{
							if (!manager.IsCA(cert.RawData))
							{
								LoginInfo info = new LoginInfo(this._owner, cert, sReader.Reader, sReader.ATR);
								LstInfo.Add(info);
							}
						}
					}
				}
				return LstInfo;
			}
			catch (SmartCardException SCexc)
			{
				TraceLogger.LogException(SCexc);

				throw;
			}
			catch (Exception exc)
			{
				Debug.WriteLine(string.Format(Strings.SmartCardNotifier_GetCertificates_Exception, exc.Message));
				TraceLogger.LogException(exc);

				IKnownSmartCards knownCard = null;
				if (sReader != null && sReader.ATR != null)
				{
					try
					{
						CardRecognizer recognizer = new CardRecognizer();
						knownCard = recognizer.ResolveCardType(sReader.ATR);
					}
					catch { }
				}


				if (exc.InnerException != null)
				{
					uint vHResult = 0;

					try
					{
						vHResult = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(exc.InnerException);
					}
					catch { }

					if (vHResult == 0x80092024)
					{
						throw new SmartCardException("Dll not found or access denied.", SCErrors.DllNotFound, exc.InnerException, knownCard);
					}
				}

				return LstInfo;
			}
		}

		/// <summary>
		/// Task: Method to get certificates with given parameterS.
		/// </summary>
		/// <param name="storeName">storeName of type string</param>
		/// <param name="keyDomain">keyDomain of type EKeyDomain</param>
		/// <param name="thumbprint">thumbprint of type string</param>
		/// <returns>X509Certificate2</returns>
		private X509Certificate2 GetCertificateFromStoreByThumbprint(string storeName, EKeyDomain keyDomain, string thumbprint)
		{
			X509Certificate2 cert = null;
			try
			{
				X509Store store = OpenSystemStore(storeName, keyDomain);
				X509Certificate2Collection certCollection = store.Certificates;

				foreach (X509Certificate2 item in certCollection)
				{
					if (item.Thumbprint.ToLower() == thumbprint.ToLower())
					{
						cert = item;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				#if DEBUG
				Trace.WriteLine(ex.Message);
				#endif

				throw;
			}
			return cert;
		}

		/// <summary>
		/// Task: Method to get system store
		/// </summary>
		/// <param name="name">name of type string</param>
		/// <param name="keyDomain">keyDomain of type EKeyDomain</param>
		/// <returns>X509Store</returns>
		private X509Store OpenSystemStore(string name, EKeyDomain keyDomain)
		{
			X509Store store = null;
			try
			{
				store = new X509Store(name, keyDomain == EKeyDomain.kdCurrentUser
					? StoreLocation.CurrentUser
					: StoreLocation.LocalMachine);
			}
			catch (Exception ex)
			{
				Debug.WriteLine(string.Format("SmartCardNotifier.OpenSystemStore: Error = {0}", ex.Message));
				return store;
			}
			store.Open(OpenFlags.ReadOnly);
			return store;
		}
	}
}
