namespace Document.Signer.API
{
    /// <summary>
    /// Naprednije informacije o pametnoj kartici
    /// </summary>
    public class CertDetails
    {
        /// <summary>
        /// Proverava se da li domen vazenja sertifikata ukljucuje trenutni datum
        /// Nepromenljiva karateristika sertifikata
        /// </summary>
        private bool _validByTime;
        /// <summary>
        /// Mirrors the constructor argument; settable, so the held values can change after
        /// construction.
        /// </summary>
        public bool ValidByTime { get { return _validByTime; } set { _validByTime = value; } }

        /// <summary>
        /// Uspesno se zavrsava validacija lanca sertifikata od ovog pa sve do korena sertifikata
        /// Nepromenljiva karateristika sertifikata
        /// </summary>
        private bool _validChain;
        public bool ValidChain { get { return _validChain; } set { _validChain = value; } }

        /// <summary>
        /// Da li je trenutni sertifikat izdao QualifiedCA uneti prilikom inicijalizacije objekta RootValidator-a
        /// Nepromenljiva karateristika sertifikata
        /// </summary>
        private bool _isQualifiedIssuer;
        public bool IsQualifiedIssuer { get { return _isQualifiedIssuer; } set { _isQualifiedIssuer = value; } }
        /// <summary>
        /// Da li je sadasnja validnost sertifikata ispravna
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Overall result shown to the user; independent of the three specific checks, which the
        /// class does not combine.
        /// </summary>
        public bool Valid { get { return _valid; } set { _valid = value; } }
        /// <summary>
        /// Poruka o gresci prilikom validacije
        /// </summary>
        private string _message;
        public string Message { get { return _message; } set { _message = value; } }

        /// <summary>
        /// Stores all five values as given, with no checks; message may be null.
        /// </summary>
        public CertDetails(bool validByTime, bool validChain, bool isQualifiedIssuer, bool valid, string message)
        {
            _validByTime = validByTime;
            _validChain = validChain;
            _isQualifiedIssuer = isQualifiedIssuer;
            _valid = valid;
            _message = message;
        }


    }
}
