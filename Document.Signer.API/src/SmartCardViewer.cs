using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Collections;
using Document.Signer.API.Properties;


namespace Document.Signer.API
{
		/// <summary>
		/// Polls the readers on a timer, tracks each reader's state by name and caches the login
		/// choices per reader until a state change marks the cache stale.
		/// </summary>
		public class SmartCardViewer : ISmartCardViewer
		{

			#region Private members
			private int _timersInterval = 300;
			private bool _stopped = true;

			private SmartCardDetector _detector;
			private SmartCardNotifier _notifier;
			private IDictionary<string, List<LoginInfo>> _loginInfos;
			private IDictionary<string, ESmartCardReaderState> _readersState;
			private bool _listRefreshed = false;
			private System.Timers.Timer _timer;
			private int _readersCount = 0;
			private bool _continousTracking = true;
			#endregion

			#region Public Interface

			#region Events

			/// <summary>
			/// Informs that the reading from cards has been started.
			/// </summary>

			public event System.EventHandler OnStartReading;

			/// <summary>
			/// Informs that the reading from cards has been finished.
			/// </summary>

			public event System.EventHandler OnStopReading;

			#endregion

			/// <summary>
			/// Checks smartcard readers at the system. 
			/// </summary>

			public SmartCardViewer()
			{
				_readersState = new Dictionary<string, ESmartCardReaderState>();
				_loginInfos = new Dictionary<string, List<LoginInfo>>();

				_timer = new System.Timers.Timer(_timersInterval);
				_timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

				_detector = new SmartCardDetector();
				_notifier = new SmartCardNotifier(_detector);
			}

			/// <summary>
			/// Checks smartcard readers at the system.
			/// </summary>
			/// <param name="continousTracking">Restarts the reader check after each run.</param>

			public SmartCardViewer(bool continousTracking)
			{
				_readersState = new Dictionary<string, ESmartCardReaderState>();
				_loginInfos = new Dictionary<string, List<LoginInfo>>();

				_timer = new System.Timers.Timer(_timersInterval);
				_timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

				_detector = new SmartCardDetector();
				_notifier = new SmartCardNotifier(_detector);
				_continousTracking = continousTracking;
			}

			/// <summary>
			/// Returns if a card is online or not
			/// </summary>

			public bool AnyCardIn
			{
				get
				{
					return _detector.AnyCardIn;
				}
			}

			/// <summary>
			/// Gets or sets the time intervals for checking readers state changes.
			/// </summary>

			public int TimerInterval
			{
				get
				{
					return _timersInterval;
				}
				set
				{
					// Setting the interval also restarts the timer and clears Stopped, even if it
					// was stopped before.
					_timersInterval = value;
					_timer.Stop();
					_timer.Interval = _timersInterval;
					_timer.Start();
					_stopped = false;
				}
			}

			/// <summary>
			/// Returns true if the timer checking the readers stopped.
			/// </summary>

			public bool Stopped
			{
				get
				{
					return _stopped;
				}
			}

			/// <summary>
			/// Starts the timer checking the readers.
			/// </summary>

			public void Start()
			{
				_timer.Start();
				_stopped = false;
			}

			/// <summary>
			/// Stops the timer checking the readers.
			/// </summary>

			public void Stop()
			{
				_timer.Stop();
				_stopped = true;
			}

			#endregion

			/// <summary>
			/// Destructs this instance of SmartCardViewer.
			/// </summary>

			~SmartCardViewer()
			{
				// The timer is disposed before the context is released so that no Elapsed callback
				// starts a new reader check during finalization.
				if (_timer != null)
				{
					_timer.Stop();
					_timer.Dispose();
				}

				if (_detector.Initialized)
				{
					_detector.ReleaseContext();
				}
			}

			/// <summary>
			/// Gets the login information for all readers with cards being online.
			/// </summary>

			public List<LoginInfo> GetLoginInfos()
			{
				// The caches are shared with the timer's reader check, which locks them too.
				lock (_loginInfos)
				{
					if (!_listRefreshed)
						RefreshLoginInfos();

					return CollectLoginInfos();
				}
			}

			public event ReadersStateChange ReadersStateChange;

			public int ReadersCount
			{
				get { return _readersCount; }
			}

			public void StartReading()
			{
				if (OnStartReading != null)
				{
					OnStartReading(this, EventArgs.Empty);
				}
			}

			public void StopReading()
			{
				if (OnStopReading != null)
				{
					OnStopReading(this, EventArgs.Empty);
				}
			}

			private void timer_Elapsed(object sender, ElapsedEventArgs e)
			{
				// The timer is stopped while the check runs so that a slow check cannot overlap
				// the next tick; it is restarted below only when continuous tracking is on.
				Stop();

				try
				{
					_notifier.CheckReaders();

					_readersCount = _detector.ReaderCount;
					RefreshReaderState();
				}
				catch (SmartCardException SCexc)
				{
					// Only an unknown ATR error is rethrown, after tracking is restarted; other smart
					// card errors are dropped silently and the loop carries on.
					if (SCexc.ErrorCode == SCErrors.UnknownATR)
					{
						if (_continousTracking)
							Start();
						throw;
					}
				}
				catch (Exception exc)
				{
					Trace.WriteLine(string.Format(Strings.SmartCardViewer_TimerElapsed_Exception, exc.Message));
					TraceLogger.LogException(exc);
				}

				if (_continousTracking)
					Start();

			}

			/// <summary>
			/// Stops polling, which is not restarted here. Readers that are in CardIn get their
			/// certificates read once, and other readers have their cached entries dropped.
			/// </summary>
			private void RefreshLoginInfos()
			{
				Stop();

				// With no card anywhere the whole cache is cleared, so later CardIn readers are
				// read again.
				if (!_detector.AnyCardIn)
					_loginInfos.Clear();

				foreach (string item in _readersState.Keys)
				{
					if (_readersState[item] == ESmartCardReaderState.CardIn)
					{
						if (!_loginInfos.ContainsKey(item))
						{
							List<LoginInfo> readerLoginInfos = null;
							try
							{
								readerLoginInfos = _notifier.GetCertificates(item);
							}
							catch (SmartCardException)
							{
								throw;
							}
							catch (Exception exc)
							{
								Debug.WriteLine(string.Format(Strings.SmartCardViewer_RefreshLoginInfos_Exception, exc.Message));
								TraceLogger.LogException(exc);
							}

							// A null result means the read failed, so no entry is stored and the
							// reader is tried again on the next refresh.
							if (readerLoginInfos != null)
								_loginInfos.Add(item, readerLoginInfos);
						}
					}
					else
					{
						_loginInfos.Remove(item);
					}
				}

				_listRefreshed = true;
			}

			private void RefreshReaderState()
			{
				bool stateChanged = false;

				ArrayList currentReaders = _detector.Readers;
				ArrayList currentReaderNames = ExtractReaderNames(currentReaders);

				// The caches are changed under the lock GetLoginInfos takes; the event is raised
				// outside it.
				lock (_loginInfos)
				{
					// Removing vanished readers counts as a change, e.g. 3 tracked names and 2 current
					// names gives true.
					stateChanged = RemoveReaders(currentReaderNames);

					foreach (string item in currentReaderNames)
					{
						if (_readersState.ContainsKey(item))
						{
							// The flag is only set here, never cleared, so one changed reader is
							// enough to raise the event.
							if (!stateChanged && _readersState[item] != _detector.Reader(item).ReaderState)
								stateChanged = true;
							_readersState[item] = _detector.Reader(item).ReaderState;
						}
						else
						{
							_readersState.Add(item, _detector.Reader(item).ReaderState);
							stateChanged = true;
						}
					}
				}

				if (stateChanged)
				{
					if (ReadersStateChange != null)
						ReadersStateChange(_readersState);
					// The cache is marked stale so that the next GetLoginInfos call reads the
					// cards again.
					_listRefreshed = false;

					lock (_loginInfos)
						RemoveReadersWithNoCard(currentReaderNames);
				}
			}

			private void RemoveReadersWithNoCard(ArrayList readers)
			{
				foreach (string item in readers)
				{

					if (_readersState[item] == ESmartCardReaderState.CardOut)
						_loginInfos.Remove(item);
				}
			}

			private ArrayList ExtractReaderNames(ArrayList readers)
			{
				ArrayList result = new ArrayList();
				foreach (SmartCardReader reader in readers)
				{
					result.Add(reader.Reader);
				}
				return result;
			}

			/// <summary>
			/// Returns true when at least one tracked name was missing from the given list.
			/// Deletions are collected first because the dictionary cannot be changed while it is
			/// being enumerated.
			/// </summary>
			private bool RemoveReaders(ArrayList readers)
			{
				int count = _readersState.Count;
				ArrayList toDelete = new ArrayList();
				foreach (string item in _readersState.Keys)
				{
					if (!readers.Contains(item))
						toDelete.Add(item);
				}
				// A vanished reader's cached login infos go with it.
				foreach (string item in toDelete)
				{
					_readersState.Remove(item);
					_loginInfos.Remove(item);
				}

				return count != _readersState.Count;
			}

			private List<LoginInfo> CollectLoginInfos()
			{
				List<LoginInfo> collectedLoginInfos = new List<LoginInfo>();
				foreach (List<LoginInfo> item in _loginInfos.Values)
				{
					collectedLoginInfos.AddRange(item);
				}

				return collectedLoginInfos;
			}
		}
}
