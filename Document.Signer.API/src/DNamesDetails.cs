/*
 * Splits a subject string into name, identifier and issuer fields. The text before the first '/'
 * holds the subject and the text after it is the issuer name. Within the subject, a final hyphen
 * piece becomes LegalId. A trailing space-separated number becomes CompanyTaxId if a hyphen id
 * exists, and LegalId otherwise.
 */
using System;
namespace Document.Signer.API
{
    public class DNamesDetails
    {
        public string Name = null;
        public string LegalId = null;
        public string CompanyTaxId = null;
        public string IssuerCommonName = null;

        public DNamesDetails(string commonString)
        {
            Parse(commonString);
        }
        private void Parse(string commonString)
        {
            // Input with no '/' makes parts[1] throw IndexOutOfRangeException.
            string[] parts = commonString.Split('/');
            string fPart = parts[0];
            IssuerCommonName = parts[1];
            string[] hyphenParts = fPart.Split('-');
            bool hasLegalId = false;
            if (hyphenParts.Length > 1)
            {
                LegalId = hyphenParts[hyphenParts.Length - 1];
                hasLegalId = true;
            }
            string tmpNameCompany = hyphenParts[0];
            // Rejoins every piece except the last, so "A-B-77" gives "A-B" with LegalId "77".
            for (int i = 1; i < hyphenParts.Length - 1; i++)
                tmpNameCompany += "-" + hyphenParts[i];
            int indexOfLastSpace = tmpNameCompany.LastIndexOf(" ");
            if (indexOfLastSpace < 0)
            {
                Name = tmpNameCompany;
                return;
            }
            // The kept token includes the leading space, so "ACME 123" stores " 123".
            String tmpSubstring = tmpNameCompany.Substring(indexOfLastSpace);
            if (isNumeric(tmpSubstring, System.Globalization.NumberStyles.Integer))
            {
                if (hasLegalId)
                    CompanyTaxId = tmpSubstring;
                else
                    LegalId = tmpSubstring;
                Name = tmpNameCompany.Substring(0, indexOfLastSpace);
            }
            else
                Name = tmpNameCompany;
        }
        public bool isNumeric(string val, System.Globalization.NumberStyles NumberStyle)
        {
            Double result;
            // NumberStyles.Integer permits surrounding whitespace and a sign, so " 123" counts as
            // numeric.
            return Double.TryParse(val, NumberStyle,
                System.Globalization.CultureInfo.CurrentCulture, out result);
        }
    }
}
