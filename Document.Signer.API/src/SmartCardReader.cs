/*
 * Tracks one smart card reader for a SmartCardDetector: its name, its last ATR, the SmartCard
 * object it holds, and flags derived from status bits. Each instance adds itself to the owner's
 * Readers list when constructed, and ResolveReaderState turns a polled event state into CardIn or
 * CardOut.
 */
using WinSCard;
using System.Collections.Generic;
using System.Windows.Forms;


namespace Document.Signer.API
{
	public class SmartCardReader
	{
		private SmartCardDetector _owner;
		private string _reader;
		private ESmartCardReaderState _readerState;
		private bool _cardInUse;
		private bool _cardMute;
		private bool _cardExclusive;
		private bool _cardAvailable;
		private SmartCard _smartCard;
		private byte[] _atr;

		public SmartCardReader(SmartCardDetector owner, string reader)
		{
			_smartCard = new SmartCard(this);
			_owner = owner;
			_reader = reader;
			// Registration happens here, so the owner must be non-null and its Readers list must
			// already exist.
			_owner.Readers.Add(this);
		}

		~SmartCardReader()
		{
			_smartCard = null;
			_owner.Readers.Remove(this);
		}

		public SmartCard SmartCard
		{
			get
			{
				return _smartCard;
			}
			set
			{
				_smartCard = value;
			}
		}

		public string Reader
		{
			get
			{
				return _reader;
			}
			set
			{
				_reader = value;
			}
		}

		public ESmartCardReaderState ReaderState
		{
			get
			{
				return _readerState;
			}
			set
			{
				if (_readerState != value)
				{
					_readerState = value;
				}
			}
		}

		public bool CardInUse
		{
			get
			{
				return _cardInUse;
			}
		}

		public bool CardMute
		{
			get
			{
				return _cardMute;
			}
		}

		public bool CardExclusive
		{
			get
			{
				return _cardExclusive;
			}
		}

		public bool CardAvailable
		{
			get
			{
				return _cardAvailable;
			}
		}

		public byte[] ATR
		{
			get
			{
				return _atr;
			}
			set
			{
				_atr = value;
			}
		}

		/// <summary>
		/// A state with neither the Absent nor the Present bit set leaves the reader's state and
		/// flags unchanged.
		/// </summary>
		public void ResolveReaderState(uint state)
		{
			if((state & (uint)SmartCardStates.Absent) != 0)
			{
				_cardInUse = false;
				_cardMute = false;
				_cardExclusive = false;
				_cardAvailable = false;
				ReaderState = ESmartCardReaderState.CardOut;
			}
			else if((state & (uint)SmartCardStates.Present) != 0)
			{
				// The in-use, mute and exclusive flags are refreshed only if the reader was
				// already CardIn. Starting from CardOut, a Present|InUse state first just sets
				// CardIn with all flags false; the next identical poll sets CardInUse true and
				// CardAvailable false.
				if (ReaderState == ESmartCardReaderState.CardIn)
				{
					_cardInUse = ((state & (uint)SmartCardStates.InUse) != 0);
					_cardMute = ((state & (uint)SmartCardStates.Mute) != 0);
					_cardExclusive = ((state & (uint)SmartCardStates.Exclusive) != 0);
					_cardAvailable = !_cardInUse && !_cardMute && !_cardExclusive;
				}
				ReaderState = ESmartCardReaderState.CardIn;
			}
		}

		public void Dispose()
		{
			_smartCard = null;
		}

	}

}
