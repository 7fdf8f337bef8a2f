/*
 * Static helpers that turn signing-library values into readable text: XML element positions,
 * signature and MAC algorithm codes, certificate validity, and bit-flag failure reasons. One
 * helper downloads a resource over HTTP into a byte array, and one reads attribute values from a
 * relative distinguished name. No method keeps state between calls, so they can be called in any
 * order. Both flag decoders build a comma-separated list and trim the final separator before
 * returning.
 */
using System;
using System.Linq;
using SBXMLCore;
using System.Security.Cryptography.Xml;

namespace Document.Signer.API
{
    public static class SignerUtils
    {
        /// <summary>
        /// Builds an XPath-like path such as /root/item[1]/name by recursing up the parent chain.
        /// An index is added only when the parent has other element children with the same name.
        /// The index is the zero-based count of those siblings that come before this element, so
        /// the third of three item siblings gets [2].
        /// </summary>
        public static string GetElementNicePath(TElXMLDOMElement El)
        {
            if (El == null) return "";

            // An element with no parent returns its bare name with no leading slash. A parent that
            // is neither an element nor a document adds no prefix.
            if (El.ParentNode != null)
            {
                string Result = "";

                if (El.ParentNode is TElXMLDOMElement)
                    Result = GetElementNicePath(El.ParentNode as TElXMLDOMElement) + "/";
                else
                {
                    if (El.ParentNode is TElXMLDOMDocument)
                        Result = "/";
                }

                int Index = 0;
                bool hasSimilar = false;
                bool reachedItSelf = false;

                for (TElXMLDOMNode child = El.ParentNode.FirstChild; child != null;
                    child = child.NextSibling)
                {
                    // NodeType 1 is the DOM element node type, so text, comment and other sibling
                    // nodes never count toward the index.
                    if ((child.NodeType == 1) &&
                        (child.NodeName == El.NodeName))
                    {
                        if (child == El)
                            reachedItSelf = true;
                        else
                        {
                            hasSimilar = true;

                            // Same-named siblings after this element still set hasSimilar but do
                            // not raise Index. For example, with item, item(this), item, Index
                            // ends at 1 and the path ends in item[1].
                            if (!reachedItSelf)
                                Index++;
                        }
                    }
                }

                Result += El.NodeName;

                if (hasSimilar)
                    Result += String.Format("[{0}]", Index);

                return Result;
            }
            else
                return El.NodeName;
        }

        /// <summary>
        /// Fetches the URL with a GET request into a memory stream. Any status other than 200
        /// throws, and an empty body yields an empty array. The stream and client are released in
        /// the finally block on both the success and the exception path.
        /// </summary>
        public static byte[] DownloadData(string URL)
        {
            SBHTTPSClient.TElHTTPSClient client = new SBHTTPSClient.TElHTTPSClient();

            // create output stream
            System.IO.MemoryStream outStream = new System.IO.MemoryStream();

            try
            {
                client.OutputStream = outStream;

                if (client.Get(URL) != 200)
                    throw new Exception("Failed to retireve data from: " + URL);

                if (outStream.Length == 0)
                    return new byte[0];

                byte[] Result = new byte[outStream.Length];
                // The client leaves the stream position at the end of what it wrote, so it is
                // rewound first. Without this, Read would copy nothing and Result would stay
                // zero-filled.
                outStream.Position = 0;
                outStream.Read(Result, 0, Result.Length);

                return Result;
            }
            finally
            {
                outStream.Close();
                client.Dispose();
            }
        }

        public static string SignatureMethodToString(short SigMethod)
        {
            // The cases are not in numeric order, but a switch does not depend on order. Codes
            // with no case, such as 7 or any negative value, fall to "Unknown".
            switch (SigMethod)
            {
                case 0:
                    return "DSA-SHA1";
                case 2:
                    return "RSA-SHA1";
                case 3:
                    return "RSA-SHA256";
                case 4:
                    return "RSA-SHA384";
                case 5:
                    return "RSA-SHA512";
                case 1:
                    return "RSA-MD5";
                case 6:
                    return "RSA-RIPEMD160";
                case 8:
                    return "GOST R 34.10-94";
                case 9:
                    return "GOST R 34.10-2001";
                default:
                    return "Unknown";
            }
        }

        public static string MACMethodToString(short MACMethod)
        {
            // Maps the codes 0 through 6 to HMAC names; every other value yields "Unknown".
            switch (MACMethod)
            {
                case 0:
                    return "HMAC-MD5";
                case 1:
                    return "HMAC-SHA1";
                case 2:
                    return "HMAC-SHA224";
                case 3:
                    return "HMAC-SHA256";
                case 4:
                    return "HMAC-SHA384";
                case 5:
                    return "HMAC-SHA512";
                case 6:
                    return "HMAC-RIPEMD160";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Decodes a bit set into a readable list. For example, Reason 10 has bits 2 and 8 set,
        /// which gives "Revoked, Expired, " and, after trimming, "Revoked, Expired". Bits above
        /// 2048 are ignored, and 0 gives an empty string.
        /// </summary>
        public static string X509ReasonToString(int Reason)
        {
            string Result = "";

            if ((1 & Reason) > 0)
                Result = "Bad data, ";

            if ((2 & Reason) > 0)
                Result += "Revoked, ";

            if ((4 & Reason) > 0)
                Result += "Not yet valid, ";

            if ((8 & Reason) > 0)
                Result += "Expired, ";

            if ((16 & Reason) > 0)
                Result += "Invalid signature, ";

            if ((32 & Reason) > 0)
                Result += "Unknown CA, ";

            if ((64 & Reason) > 0)
                Result += "CA Unauthorized, ";

            if ((128 & Reason) > 0)
                Result += "CRL not verified, ";

            if ((256 & Reason) > 0)
                Result += "OCSP not verified, ";

            if ((512 & Reason) > 0)
                Result += "Identity mismatch, ";

            if ((1024 & Reason) > 0)
                Result += "No key usage, ";

            if ((2048 & Reason) > 0)
                Result += "Blocked, ";

            // Every phrase ends in ", ", so the last two characters are cut to drop the trailing
            // separator. An empty result is returned unchanged.
            if (!String.IsNullOrEmpty(Result) && Result.Length > 2)
                return Result.Substring(0, Result.Length - 2);
            else
                return Result;
        }

        /// <summary>
        /// Any validity value not listed here, including ones added to the enum later, maps to
        /// "Unknown".
        /// </summary>
        public static string X509ValidityToString(SBX509.TSBCertificateValidity Validity)
        {
            switch (Validity)
            {
                case SBX509.TSBCertificateValidity.cvOk:
                    return "OK";
                case SBX509.TSBCertificateValidity.cvSelfSigned:
                    return "Self-signed";
                case SBX509.TSBCertificateValidity.cvInvalid:
                    return "Invalid";
                case SBX509.TSBCertificateValidity.cvStorageError:
                    return "Storage error";
                case SBX509.TSBCertificateValidity.cvChainUnvalidated:
                    return "Chain unvalidated";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Bit 1 is tested last, so "Internal Error" always comes at the end of the list. For
        /// example, 5, which is 4 plus 1, gives "No Signing Certificate, Internal Error". Bits from
        /// 64 through 32768 are not decoded.
        /// </summary>
        public static string XAdESReasonsToString(int reasons)
        {
            string Result = "";

            if ((reasons & 2) > 0)
                Result += "Not Signed, ";

            if ((reasons & 4) > 0)
                Result += "No Signing Certificate, ";

            if ((reasons & 8) > 0)
                Result += "Signing Certificate Not Signed, ";

            if ((reasons & 16) > 0)
                Result += "Signing Certificate Incomplete, ";

            if ((reasons & 32) > 0)
                Result += "Signing Certificate Invalid, ";

            if ((reasons & 65536) > 0)
                Result += "Individual Data Objects Timestamp Invalid, ";

            if ((reasons & 131072) > 0)
                Result += "Individual Data Objects Timestamp Incomplete, ";

            if ((reasons & 262144) > 0)
                Result += "All Data Objects Timestamp Invalid, ";

            if ((reasons & 524288) > 0)
                Result += "All Data Objects Timestamp Incomplete, ";

            if ((reasons & 1048576) > 0)
                Result += "Signature Timestamp Invalid, ";

            if ((reasons & 2097152) > 0)
                Result += "Signature Timestamp Incomplete, ";

            if ((reasons & 4194304) > 0)
                Result += "References Only Timestamp Invalid, ";

            if ((reasons & 8388608) > 0)
                Result += "References Only Timestamp Incomplete, ";

            if ((reasons & 16777216) > 0)
                Result += "Signature And References Timestamp Invalid, ";

            if ((reasons & 33554432) > 0)
                Result += "Signature And References Timestamp Incomplete, ";

            if ((reasons & 67108864) > 0)
                Result += "Archive Timestamp Invalid, ";

            if ((reasons & 134217728) > 0)
                Result += "Archive Timestamp Incomplete, ";

            if ((reasons & 1) > 0)
                Result += "Internal Error, ";

            if (!String.IsNullOrEmpty(Result) && Result.Length > 2)
                return Result.Substring(0, Result.Length - 2);
            else
                return Result;
        }

        /// <summary>
        /// Collects every value whose OID bytes match S in content, in RDN order, joined with " /
        /// ". Two matching entries "A" and "B" give "A / B", and no match gives an empty string.
        /// Each value is decoded as UTF-8.
        /// </summary>
        public static string GetOIDValue(SBRDN.TElRelativeDistinguishedName RDN, byte[] S)
        {
            string Result = "";

            int Count = RDN.Count;
            for (int i = 0; i < Count; i++)
            {
                if (SBUtils.Unit.CompareContent(RDN.get_OIDs(i), S))
                {
                    if (Result != "")
                        Result += " / ";

                    Result += SBStrUtils.Unit.UTF8ToStr(RDN.get_Values(i));
                }
            }

            return Result;
        }
    }
}
