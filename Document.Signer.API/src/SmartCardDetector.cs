using System;
using System.Collections;
using System.Threading;

namespace Document.Signer.API
{
    public class SmartCardDetector
    {
        /// <summary>
        /// Holds SmartCardReader objects; the Readers setter only constructs readers and never adds
        /// to this list itself.
        /// </summary>
        ArrayList _readers;
        /// <summary>
        /// Used only by Lock and Unlock; Monitor is re-entrant, so each Lock needs a matching
        /// Unlock on the same thread.
        /// </summary>
        object _criticalSection;

        SmartCardNotifier _smartCardNotifier;
        bool _enabled;
        bool _stopped;
        SCResMgr _resMgr;
        bool _initialized;

        /// <summary>
        /// Constructor
        /// </summary>
        public SmartCardDetector()
        {
            _enabled = true;
            _stopped = false;
            _initialized = false;
            //initialize null pointers
            _readers = new ArrayList();
            _criticalSection = new object();

            _smartCardNotifier = new SmartCardNotifier(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SmartCardDetector()
        {
            _smartCardNotifier = null;
            // ClearList swallows disposal errors, so the resource manager below is still disposed.
            ClearList();
            _readers.Clear();
            _criticalSection = null;

            if (ResMgr != null)
                ResMgr.Dispose();
        }

        /// <summary>
        /// Gets the number of readers with a smart card attached
        /// </summary>
        public int CardCount
        {
            get
            {
                int cardCount = 0;

                // On an exception the count gathered so far is returned.
                try
                {
                    //count the readers
                    for (int i = 0; i < _readers.Count; i++)
                    {
                        //check if a smart card is attached
                        if (this[i].ReaderState == ESmartCardReaderState.CardIn) cardCount++;
                    }
                }
                catch
                {
                    //just don't return an incorrect number
                }

                return cardCount;
            }
        }

        /// <summary>
        /// Indicates if the notifier is currently enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                //enable the notifier
                _enabled = value;
            }
        }

        /// <summary>
        /// Indicates if notifier has stopped
        /// </summary>
        public bool Stopped
        {
            get 
            { 
                return _stopped; 
            }
        }

        /// <summary>
        /// Indicates if any card with state CardIn is attached
        /// </summary>
        public bool AnyCardIn
        {
            get
            {
                bool retval = false;

                // An exception during the scan yields false.
                try
                {
                    //check the readers
                    for (int i = 0; i < ReaderCount; i++)
                    {
                        if (this[i].ReaderState == ESmartCardReaderState.CardIn)
                        {
                            retval = true;
                            break;
                        }
                    }
                }
                catch
                {
                }

                return retval;
            }
        }

        /// <summary>
        /// Gets the number of readers
        /// </summary>
        public int ReaderCount
        {
            get
            {
                return _readers.Count;
            }
        }

        /// <summary>
        /// Gets or sets the list of readers
        /// </summary>
        public ArrayList Readers
        {
            get
            {
                return _readers;
            }
            set
            {
                // Each element must be a string; any other type throws InvalidCastException.
                // Existing entries are not cleared here.
                foreach (string readerName in value)
                {
                    new SmartCardReader(this, readerName);
                }
            }
        }

        /// <summary>
        /// Returns the smart card reader at the specified index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public SmartCardReader this[int index]
        {
            get
            {
                return (SmartCardReader)_readers[index];
            }
        }

        /// <summary>
        /// Gets or sets the smart card notifier
        /// </summary>
        public SmartCardNotifier Notifier
        {
            get
            {
                return _smartCardNotifier;
            }
            set
            {
                _smartCardNotifier = value;
            }
        }

        public SCResMgr ResMgr
        {
            get
            {
                return _resMgr;
            }
        }

        public bool Initialized
        {
            get
            {
                return _initialized;
            }            
        }
      
        /// <summary>
        /// Clears the current list of readers
        /// </summary>
        public void ClearList()
        {
            try
            {
                // One failing Dispose ends the loop, leaving later readers undisposed, but the
                // list is still cleared.
                for (int i = 0; i < _readers.Count; i++)
                {
                    this[i].Dispose();
                }
            }
            catch
            {
            }

            _readers.Clear();
        }

        /// <summary>
        /// Returns the smart card reader with the specified name
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        public SmartCardReader Reader(string readerName)
        {
            for (int i = 0; i < ReaderCount; i++)
            {
                // Ordinal, case-sensitive match; the first reader with that name wins, and null
                // means no match.
                if (this[i].Reader == readerName)
                {
                    return this[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Initializes the detector with a list of readers
        /// </summary>
        public void Init()
        {
            // Runs once until ReleaseContext resets the flag. If the context cannot be established
            // or listing readers fails, the flag stays false and a later call retries with a new
            // SCResMgr.
            if (!_initialized)
            {

                // Disposes readers left from an earlier initialisation before the list is rebuilt.
                ClearList();

                //Create and initialize resource manager  
                _resMgr = new SCResMgr();

                if (_resMgr.EstablishContext(SCardContextScope.System))
                {
                    int readersCount;
                    ArrayList readers = new ArrayList();

                    
                    //get the list of readers
                    try
                    {
                        readersCount = _resMgr.ListReaders(readers);
                    }
                    catch (Exception e)
                    {
                        TraceLogger.LogException(e);
                        _resMgr.ReleaseContext();
                        return;
                    }

                    Readers = readers;
                    _initialized = true;
                }
            }
        }

        /// <summary>
        /// Releases resource manager handle and invalidates the smart card manager context
        /// for all subsequent functions, except for the startContext() function. 
        /// </summary>
        public void ReleaseContext()
        {            
            // Throws NullReferenceException if Init has never run, since _resMgr is set only
            // there.
            _resMgr.ReleaseContext();
            _initialized = false;
        }

        /// <summary>
        /// Locks all threads and sets the queuing of all other threads in place
        /// </summary>
        public void Lock()
        {
            Monitor.Enter(_criticalSection);
        }

        /// <summary>
        /// Releases all threads waiting and all queued threads
        /// </summary>
        public void Unlock()
        {
            // Monitor.Exit throws SynchronizationLockException when called by a thread that does
            // not hold the lock.
            Monitor.Exit(_criticalSection);
        }
    }
}
