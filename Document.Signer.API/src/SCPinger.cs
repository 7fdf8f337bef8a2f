/*
 * Keeps a list of logins and a card status up to date by reacting to reader state changes reported
 * by a smart-card viewer. On each change the handler stops the viewer and raises OnStartReading.
 * It then reads the logins if any card is in, sets CardStatus and raises OnStopReading. Nothing in
 * this class restarts the viewer after a change, so StartTracking must be called to resume
 * watching.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace Document.Signer.API
{
    using ListMap = Dictionary<ESmartCardReaderState, List<SmartCardReader>>;
    using System.Windows.Forms;

    /// <summary>
    /// Pings currently attached smart card readers
    /// checks CSP & certificates
    /// </summary>
    public class SCPinger
    {
        ISmartCardViewer _SmartCardViewer = null;

        #region Events
        public event EventHandler OnStartReading;

        public event EventHandler OnStopReading;
        #endregion Events

        #region Old Properties
        /// <summary>
        /// Set while the change handler runs; a change reported during that time is ignored, not
        /// queued.
        /// </summary>
        bool _Reading = false;
        CardStatus _CardStatus = CardStatus.CardEmpty;

        /// <summary>
        /// Replaced by the viewer's list when a card is in and cleared in place when none is, so a
        /// caller still holding the list from Logins sees it emptied.
        /// </summary>
        IList<LoginInfo> _Logins = null;
        #endregion Old Properties

        #region Constructors
        public SCPinger()
        {
            _SmartCardViewer = new SmartCardViewer();
            _SmartCardViewer.ReadersStateChange += new ReadersStateChange(_SmartCardViewer_ReadersStateChange);
            _SmartCardViewer.Start();

            _Logins = new List<LoginInfo>();
        }

        /// <summary>
        /// With startTracking false, the viewer is created but not started until StartTracking is
        /// called.
        /// </summary>
        public SCPinger(bool startTracking, bool continousTracking)
        {
            _SmartCardViewer = new SmartCardViewer(continousTracking);
            _SmartCardViewer.ReadersStateChange += new ReadersStateChange(_SmartCardViewer_ReadersStateChange);
            
            if (startTracking)
                _SmartCardViewer.Start();

            _Logins = new List<LoginInfo>();
        }
        #endregion Constructors

        #region SmartCardViewer Events
        void _SmartCardViewer_ReadersStateChange(IDictionary<string, ESmartCardReaderState> readersState)
        {
            if (_Reading) return;
            _Reading = true;

            try
            {
                _SmartCardViewer.Stop();

                if (OnStartReading != null)
                {
                    OnStartReading(this, EventArgs.Empty);
                }

                // CardEmpty here means a card is in but no logins were found; CardOut means no
                // card is in.
                if (_SmartCardViewer.AnyCardIn)
                {
                    try
                    {
                        _Logins = _SmartCardViewer.GetLoginInfos();

                        if (_Logins.Count == 0)
                        {
                            _CardStatus = CardStatus.CardEmpty;
                        }
                        else
                        {
                            _CardStatus = CardStatus.CardOk;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while reading logins gives UnknownCard. OnStopReading is not
                        // raised for this failure or any other.
                        _CardStatus = CardStatus.UnknownCard;
                        throw;
                    }
                }
                else
                {
                    _Logins.Clear();
                    _CardStatus = CardStatus.CardOut;
                }

                if (OnStopReading != null)
                {
                    OnStopReading(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // An unknown card, set where the read failed, is kept.
                if (_CardStatus != CardStatus.UnknownCard)
                    _CardStatus = CardStatus.CardEmpty;
                // The exception is rethrown after the status is set, and the finally block still
                // clears _Reading so the next change is handled.
                throw;
            }
            finally { _Reading = false; }
        }
        #endregion

        public void StartTracking()
        {
            _SmartCardViewer.Start();
        }

        public void StopTracking()
        {
            _SmartCardViewer.Stop();
        }

        public IList<LoginInfo> Logins
        {
            get { return _Logins; }
        }

        public CardStatus CardStatus
        {
            get { return _CardStatus; }
        }

        /// <summary>
        /// Read from the viewer, which the change handler stops on every handled change.
        /// </summary>
        public bool Stopped
        {
            get { return _SmartCardViewer.Stopped;  }
        }
    }
}
