/*
 * Pairs a reader name, fixed at construction, with its ESmartCardReaderState, which callers can
 * change later.
 */
namespace Document.Signer.API
{
	public class ReadersNameAndState
	{
		private string _reader;
		private ESmartCardReaderState _readerState;

		public ReadersNameAndState(string reader, ESmartCardReaderState readerState)
		{
			_reader = reader;
			_readerState = readerState;
		}

		public string Reader
		{
			get
			{
				return _reader;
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
				_readerState = value;
			}
		}
	}

}
