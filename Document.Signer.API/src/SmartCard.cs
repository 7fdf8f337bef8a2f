namespace Document.Signer.API
{
    public class SmartCard
    {
        SmartCardReader _owner;
        IKnownSmartCards _cardType;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner"></param>
        public SmartCard(SmartCardReader owner)
        {
            _owner = owner;
        }
        /// <summary>
        /// Runs on the finalizer thread and clears the owner's reference if it still is this card.
        /// </summary>
        ~SmartCard()
        {
            if (_owner.SmartCard == this)
                _owner.SmartCard = null;
        }

        public IKnownSmartCards CardType
        {
            get { return _cardType; }
            set { _cardType = value; }
        }

        /// <summary>
        /// ATR
        /// </summary>
        /// <returns></returns>
        public string ReadATR()
        {
            // Upper-case hex without separators, for example bytes 3B 8F give "3B8F".
            return System.BitConverter.ToString(_owner.ATR).Replace("-", "");
        }

        /// <summary>
        /// Resolves the smart card library for this smart card
        /// </summary>
        /// <returns></returns>
        public string ResolveSmartCardLibrary()
        {
            return _cardType.SmartCardLibrary;
        }

    }
}
