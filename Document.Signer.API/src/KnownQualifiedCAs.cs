/*
 * Builds, at construction, a fixed lookup table from certificate-authority subject names to
 * QualifiedCAParameters, and answers lookups against it by exact key. Each subject string is
 * normalised by removing every space and lower-casing it before it is stored, both as the
 * dictionary key and as the SubjectString of its parameters object. Four private Add methods each
 * register one group of subjects, and all entries in a group share one empty policy-identifier
 * list. GetQualifiedCAParameters returns null instead of throwing when a subject is not
 * registered, so callers test the result for null.
 */
using System;
using System.Collections.Generic;

namespace Document.Signer.API
{
    /// <summary>
    /// Implementaion of Issuer Parameters
    /// </summary>
    public class QualifiedCAParameters
    {
        /// <summary>
        /// Holds the normalised form set by the callers in this class: no spaces, lower case.
        /// </summary>
        string _subjectString;
        /// <summary>
        /// Held by reference; within one Add method every entry receives the same list instance, so
        /// a change made through one entry's PolicyIdentifiers shows in every entry of that group.
        /// </summary>
        List<string> _policyIdentifiers;

        public QualifiedCAParameters(string subjectString, List<string> policyIdentifiers)
        {
            _subjectString = subjectString;
            _policyIdentifiers = policyIdentifiers;
        }


        public string SubjectString
        {
            get { return _subjectString; }
        }

        public List<string> PolicyIdentifiers
        {
            get { return _policyIdentifiers; }
        }
    }

    /// <summary>
    /// Registers all known qaulified CAs which are trusted for signature verification
    /// </summary>
    public class KnownQualifiedCAs
    {
        /// <summary>
        /// Keyed by the normalised subject; the default string comparer is ordinal and
        /// case-sensitive, which is why keys are lower-cased when added.
        /// </summary>
        Dictionary<string, QualifiedCAParameters> _qualifiedCAParameters;

        public KnownQualifiedCAs()
        {
            _qualifiedCAParameters = new Dictionary<string, QualifiedCAParameters>();

            // These run after the readonly subject fields below are set, because field
            // initializers execute before the constructor body. Dictionary.Add throws on a
            // duplicate key, so two subjects that normalise to the same string, in any group,
            // would make construction fail.
            AddCepp();
            AddPKS();
            AddMUP();
            AddHalcom();
        }

        /// <summary>
        /// Spacing and letter case in these literals do not matter after normalisation, but
        /// attribute names and order do: this form and the one below produce different keys.
        /// </summary>
        readonly string CEPP_SUBJECT_STRING =
      "cn=Posta CA 1,cn=AIA,cn=Public Key Services,cn=Services,cn=Configuration,0.9.2342.19200300.100.1.25=ca,0.9.2342.19200300.100.1.25=posta,0.9.2342.19200300.100.1.25=rs";
        readonly string CEPP_SUBJECT_STRING_NET = "CN=Posta CA 1, CN=AIA, CN=Public Key Services, CN=Services, CN=Configuration, DC=ca, DC=posta, DC=rs";
        readonly string CEPP_ROOT_SUBJECT_STRING_NET = "CN=Posta CA Root, CN=AIA, CN=Public Key Services, CN=Services, CN=Configuration, DC=ca, DC=posta, DC=rs";

        readonly string PKS_SUBJECT_STRING_ROOT = "CN=PKS CA Root, OU=PKS CA, O=Privredna komora Srbije, C=RS";
        readonly string PKS_SUBJECT_STRING_CLASS1 = "CN=PKS CA Class1 - Kvalifikovani sertifikati, OU=PKS CA, O=Privredna komora Srbije, C=RS";
        readonly string PKS_SUBJECT_STRING_CLASS2 = "CN=PKS CA Class2 - IT resursi, OU=PKS CA, O=Privredna komora Srbije, C=RS";

        readonly string MUP_CA_ROOT_SUBJECT_STRING_NET = "CN=MUPCA Root, O=MUP Republike Srbije, L=Beograd, C=RS";
        readonly string MUP_CA_ROOT3_SUBJECT_STRING_NET = "CN=MUPCA Root 3, OU=MUPCA,O=MUP Republike Srbije, C=RS";
        readonly string MUP_CA_INT_SUBJECT_STRING_NET = "C=Republika Srbija (RS), L=Beograd, O=MUP Republike Srbije, CN=MUPCA Gradjani";
        readonly string MUP_CA_INT3_SUBJECT_STRING_NET = "CN=MUPCA Gradjani 3, OU=MUPCA, O=MUP Republike Srbije, C=RS, E=ca@mup.gov.rs";

        readonly string HALCOM_CA = "CN=Halcom BG CA, O=Halcom a.d.Beograd, C=RS";
        readonly string HALCOM_BGFL = "CN=Halcom BG CA FL, O=Halcom a.d.Beograd, C=RS";
        /// <summary>
        /// The spaces around the equals sign are removed by normalisation, giving the same key
        /// shape as the two lines above.
        /// </summary>
        readonly string HALCOM_BGPL = "CN=Halcom BG CA PL, O = Halcom a.d.Beograd, C=RS";

        private void AddHalcom()
        {
            // Created once and passed to all three entries; nothing here adds identifiers to it.
            List<string> policyIdentifiers = new List<string>();

            // Normalisation example: "CN=Test CA, O=Test Org, C=RS" becomes
            // "cn=testca,o=testorg,c=rs". The same expression is repeated for the key, so key and
            // SubjectString match.
            QualifiedCAParameters param =
              new QualifiedCAParameters(HALCOM_CA.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(HALCOM_CA.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(HALCOM_BGFL.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(HALCOM_BGFL.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(HALCOM_BGPL.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(HALCOM_BGPL.Replace(" ", "").ToLower(), param);
        }

        private void AddMUP()
        {
            // Same pattern as the group above: one shared empty list, four entries.
            List<string> policyIdentifiers = new List<string>();

            QualifiedCAParameters param =
              new QualifiedCAParameters(MUP_CA_ROOT3_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(MUP_CA_ROOT3_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(MUP_CA_INT3_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(MUP_CA_INT3_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(MUP_CA_ROOT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(MUP_CA_ROOT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(MUP_CA_INT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(MUP_CA_INT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);
        }

        private void AddCepp()
        {
            // The first literal has no spaces between attributes, so normalising it removes only
            // the spaces inside values and lower-cases them.
            List<string> policyIdentifiers = new List<string>();

            QualifiedCAParameters param =
              new QualifiedCAParameters(CEPP_SUBJECT_STRING.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(CEPP_SUBJECT_STRING.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(CEPP_ROOT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(CEPP_ROOT_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(CEPP_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(CEPP_SUBJECT_STRING_NET.Replace(" ", "").ToLower(), param);
        }

        private void AddPKS()
        {
            List<string> policyIdentifiers = new List<string>();

            QualifiedCAParameters param =
              new QualifiedCAParameters(PKS_SUBJECT_STRING_CLASS1.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(PKS_SUBJECT_STRING_CLASS1.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(PKS_SUBJECT_STRING_CLASS2.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(PKS_SUBJECT_STRING_CLASS2.Replace(" ", "").ToLower(), param);

            param =
              new QualifiedCAParameters(PKS_SUBJECT_STRING_ROOT.Replace(" ", "").ToLower(), policyIdentifiers);
            _qualifiedCAParameters.Add(PKS_SUBJECT_STRING_ROOT.Replace(" ", "").ToLower(), param);
        }

        /// <summary>
        /// Gets the parameters for the qualified CA, for the specified subject string (case insensitive)
        /// </summary>
        /// <param name="qualifiedCASubjectString"></param>
        /// <returns></returns>
        public QualifiedCAParameters GetQualifiedCAParameters(string qualifiedCASubjectString)
        {
            // Stays null when the lookup below throws.
            QualifiedCAParameters retval = null;

            try
            {
                // The argument is not normalised here, so it must already be space-free and
                // lower-case: "CN=Test CA, C=RS" misses, while "cn=testca,c=rs" matches an entry
                // stored from that subject. A missing key raises KeyNotFoundException and a null
                // key ArgumentNullException, and the empty catch swallows both.
                retval = _qualifiedCAParameters[qualifiedCASubjectString];
            }
            catch
            {}

            return retval;
        }
    }
}
