using System;
using System.Collections;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;



namespace Document.Signer.API
{
	//Service class for holding some smart card properties

	internal class SmartCardProperties
	{
		/// <summary>
		/// Card name read from the name element; kept but not used by the lookup.
		/// </summary>
		private string _name = null;
		/// <summary>
		/// ECardType member name as text, taken from the cardType attribute and parsed later with
		/// Enum.Parse.
		/// </summary>
		private string _type = null;


		internal SmartCardProperties(string name, string type)
		{
			_name = name;
			_type = type;
		}

		internal string Name
		{
			get
			{
				return _name;
			}
		}
		internal string Type
		{
			get
			{
				return _type;
			}
		}
	}

    /// <summary> 
    /// This class is responsible for resolving card types 
    /// based on card's ATR hexadecimal value.
    /// </summary> 
    public class CardRecognizer
	{
		/// <summary>
		/// Full path of the XML list; read once per constructor call.
		/// </summary>
		private string _atrFile = null;

		#region Constructors
		/// <summary> 
        /// Instantiates CardRecognizer.
        /// </summary> 
        /// <param name="atrFile">The complete path of the ATR file</param> 
		internal CardRecognizer(string atrFile)
		{
			// Loading happens here, so a missing or malformed file throws out of the constructor.
			_atrFile = atrFile;
			PopulateKnownSmartCards();
        }

        /// <summary> 
        /// Instantiates CardRecognizer, using default ATR file name. 
        /// </summary> 
		internal CardRecognizer()
		{
			// The default file sits next to the application, not in the working directory.
			_atrFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ATR.xml");
			PopulateKnownSmartCards();
		}
        #endregion // Constructors



        #region Private method
        /// <summary> 
        /// Reads the known ATR values stored in xml file. 
        /// </summary> 
        private void PopulateKnownSmartCards()
		{
			// Each recognizer has its own table, so loading one does not change another's list.
			_knownSmartCards.Clear();
            XmlTextReader reader = new XmlTextReader(_atrFile);
            // External entities and DTDs are not fetched while parsing.
            reader.XmlResolver = null;
            String key, cardName;
            ArrayList cardCollection = new ArrayList();

            while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					// Element names are matched case-sensitively, so "smartcard" would be ignored.
					if (String.Compare(reader.Name, "SmartCard") == 0)
					{
						//Read ATR value and add it to the hash table
						int attributeCount = reader.AttributeCount;
						string cardType = string.Empty;
						if (attributeCount > 0)
						{
							// If the attribute is absent, GetAttribute gives null, and
							// RecognizeCard's Enum.Parse later throws for that card.
							cardType = reader.GetAttribute("cardType");
						}

						// Reads forward to the next ATR element, even one outside this SmartCard,
						// so each SmartCard must hold its own ATR before name.
						reader.ReadToFollowing("ATR");
						// Skips whitespace nodes to reach the text node that holds the ATR value.
						do { reader.Read(); }
						while (reader.NodeType == XmlNodeType.Whitespace);
						// The key must be written exactly as Hex produces it: uppercase pairs with
						// no separators, e.g. bytes 3B 9F give "3B9F".
						key = reader.Value;

						//Read name of the card
						reader.ReadToFollowing("name");
						do { reader.Read(); }
						while (reader.NodeType == XmlNodeType.Whitespace);
						cardName = reader.Value;

						//Add read values to the hash table
						SmartCardProperties prop = new SmartCardProperties(cardName, cardType);
						// Hashtable.Add throws on a duplicate key, so two entries with the same
						// ATR make loading fail.
						_knownSmartCards.Add(key, prop);
					}
				}
			}

			reader.Close();
        }


		#endregion // Private method

		#region Public methods

        /// <summary> 
        /// Resolves card type. 
        /// </summary> 
        /// <param name="atr">The card's ATR value</param> 
		private ECardType RecognizeCard(string atr)
		{
            // Returns Unknown for a null or empty ATR instead of letting the table lookup throw.
            if (string.IsNullOrEmpty(atr)) return ECardType.Unknown;
            // The lookup is an exact, case-sensitive string match; a partial ATR is not matched.
            if (!_knownSmartCards.Contains(atr)) return ECardType.Unknown;//card not found

            //Card found
            SmartCardProperties prop = (SmartCardProperties)_knownSmartCards[atr];
            // cardType must name an ECardType member exactly; any other text makes Enum.Parse
            // throw instead of returning Unknown.
            return (ECardType)Enum.Parse(typeof(ECardType), prop.Type);
        }

        /// <summary> 
        /// Converts input byte array to hex string. 
        /// </summary> 
		private static string Hex(byte[] data)
		{
			// Two uppercase hex digits per byte, e.g. {0x3B, 0x02} becomes "3B02", to match the
			// XML keys.
			StringBuilder builder = new StringBuilder();
			foreach (byte b in data)
			{
				builder.AppendFormat("{0:X2}", b);
			}
			return builder.ToString();
		}

        /// <summary> 
        /// Resolves the card type from the card's ATR bytes.
        /// </summary>
        /// <returns>The card type</returns>
		public IKnownSmartCards ResolveCardType(byte[] atr)
		{
			// Null means no card is present; callers must handle a null result.
			if (atr == null || atr.Length==0) return null;//no card inserted

			//Convert it to hex string
			string hexATR = Hex(atr);
			
			//Find a match ...
			ECardType currentCard = RecognizeCard(hexATR);
			// Stays null for Unknown and for any card type without a case below, so callers see
			// those the same as no card.
			IKnownSmartCards smartCard = null;

			switch(currentCard)
			{
				case ECardType.Gemplus:
					smartCard = new GemplusSmartCard();
					break;
				case ECardType.SafeSign:
					smartCard = new SafeSignSmartCard();
					break;
				case ECardType.NetSetJava:
					smartCard = new NSTJavaSmartCard();
					break;
                case ECardType.Gemalto:
                   smartCard = new GemaltoSmartCard();
                    break;
				case ECardType.TrustEdgeID:
					smartCard = new TrustEdgeIDSmartCard();
                    break;
                case ECardType.Personal:
                    smartCard = new HalcomSmartCard();
                    break;
                case ECardType.RSIdCard:
                    smartCard = new RSIdSmartCard();
                    break;
            }
			return smartCard;
		}

		#endregion // Public methods

		Hashtable _knownSmartCards = new Hashtable();
	}
}
