using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
    /// <summary>
    /// Exposes some data in several formats.
    /// </summary>
    public class CryptoBlob : ICryptoBlob
    {
        private const string HexTable = "0123456789ABCDEF";
        internal Byte[] contents;

        public CryptoBlob()
        {
            contents = null;
        }

        /// <summary>
        /// Standard constructor.
        /// </summary>
        public CryptoBlob(int length)
        {
            // A zero or negative length leaves the blob empty instead of throwing.
            if (length <= 0)
            {
                contents = null;
            }
            else
            {
                contents = new byte[length];
            }
        }

        /// <summary>
        /// Returns an update-capable pointer to the stored bytes.
        /// </summary>
        public Byte[] WritePtr
        {
            // Unlike ByteArray, this returns the internal array itself, so writes through it
            // change the blob and survive until DestroyContents.
            get { return contents; }
        }

        /// <summary>
        /// Returns a new CryptoBlob initialized with the provided byte 
        /// array.
        /// </summary>
        /// <param name="rawData">byte array from which the blob is to be 
        /// created</param>
        /// <returns>a new CryptoBlob object</returns>
        public static CryptoBlob CreateObject(byte[] rawData)
        {
            return new CryptoBlob {ByteArray = rawData};
        }

        /// <summary>
        /// Returns a new CryptoBlob initialized with the provided byte 
        /// array.
        /// </summary>
        /// <param name="rawData">byte array from which the blob is to be 
        /// created</param>
        /// <param name="startIndex">The start index in <paramref name="rawData"/></param>
        /// <param name="length">The number of bytes to use from <paramref name="rawData"/></param>
        /// <returns>a new CryptoBlob object</returns>
        public static CryptoBlob CreateObject(byte[] rawData, int startIndex, int length)
        {
            var dataSubset = new byte[length];
            // Throws if startIndex plus length runs past the end of rawData.
            Array.Copy(rawData, startIndex, dataSubset, 0, length);

            var tmpVal = new SecureBuffer();
            tmpVal.Buffer = dataSubset;

            // ByteArray copies again, so the blob's storage is separate from dataSubset.
            return new CryptoBlob {ByteArray = tmpVal.Buffer};
        }

        ~CryptoBlob()
        { 
            // Zeroes the stored bytes when the blob is collected, if DestroyContents has not
            // already done so.
            DestroyContents();
        }

        /// <summary>
        /// CryptoBlob contents in Base64 encoding.
        /// </summary>
        public string Base64String
        {
            get
            {
                if ((contents == null) || (contents.Length == 0)) 
                    return null;
                else 
                    return Convert.ToBase64String(contents);
            }
            set
            {
                // Convert.FromBase64String throws FormatException on malformed input.
                if (value != null)
                    contents = Convert.FromBase64String(value);
                else
                    contents = null;
            }
        }

        /// <summary>
        /// CryptoBlob contents in hexadecimal notation.
        /// </summary>
        public string HexString
        {
            get
            {
                if ((contents == null) || (contents.Length == 0)) 
                    return null;

                var sb = new StringBuilder(contents.Length * 2);

                for (int i = 0; i < contents.Length; i++)
                {
                    // The high nibble goes first, so byte 0x3F becomes "3F". Output is always
                    // uppercase and twice as long as the byte count.
                    sb.Append(HexTable[(contents[i] >> 4) & 0x0F]);
                    sb.Append(HexTable[contents[i] & 0x0F]);
                }
                return sb.ToString();
            }
            set
            {
                if (value != null)
                {
                    int slen = value.Length;
                    bool isOddLength = (slen % 2) == 1;

                    if (isOddLength)
                    {
                        // An odd character count rounds the byte count up: 5 characters give 3
                        // bytes.
                        contents = new byte[(slen + 1) / 2];
                    }
                    else
                    {
                        contents = new byte[slen / 2];
                    }

                    for (int i = 0; i < contents.Length; i++)
                    {
                        int o = 2 * i;
                        // Byte i is built from the two characters at positions 2*i and 2*i+1.
                        int v1 = HexInverseTable(value[o]);

                        if (v1 < 0)
                            throw new ArgumentException(Strings.CryptoBlob_HexString_InvalidValue, value[o].ToString());
                        
                        // An odd-length string has no second character for its last byte, which
                        // then takes 0 as its low nibble: "ABC" gives AB C0.
                        int v2 = o + 1 < slen ? HexInverseTable(value[o + 1]) : 0;

                        if (v2 < 0)
                            throw new ArgumentException(Strings.CryptoBlob_HexString_InvalidValue, value[o + 1].ToString());
                        
                        // The first character gives the high nibble and the second the low one:
                        // "3F" gives (3 << 4) | 15 = 63.
                        contents[i] = (byte)((v1 << 4) | v2);
                    }
                }
                else 
                    contents = null;
            }
        }

        /// <summary>
        /// CryptoBlob contents as a byte array.
        /// </summary>
        public Byte[] ByteArray
        {
            get
            {
                // The copy keeps callers from changing the stored bytes. Empty content gives null
                // rather than an empty array.
                if ((contents == null) || (contents.Length == 0))
                    return null;

                var tmp = new byte[contents.Length];
                contents.CopyTo(tmp, 0);
                return tmp;
            }
            set
            {
                if (value == null)
                    contents = null;
                else
                {
                    // The blob keeps its own copy, so later changes to the caller's array do not
                    // reach it. An empty input is stored as an empty array, which every getter
                    // reports as null.
                    contents = new byte[value.Length];
                    value.CopyTo(contents, 0);
                }
            }
        }

        /// <summary>
        /// CryptoBlob contents as an UTF-8 string.
        /// </summary>
        public string UTF8String
        {
            get
            {
                if ((contents == null) || (contents.Length == 0)) 
                    return null;
                return Encoding.UTF8.GetString(contents);
            }
            set
            {
                if (value == null)
                    contents = null;
                else
                    contents = Encoding.UTF8.GetBytes(value);
            }
        }

        /// <summary>
        /// CryptoBlob contents as a UTF-16 string.
        /// </summary>
        public string UnicodeString
        {
            get
            {
                if ((contents == null) || (contents.Length == 0)) 
                    return null;
                // Encoding.Unicode is UTF-16 little-endian, with two bytes per character.
                return Encoding.Unicode.GetString(contents);
            }
            set
            {
                if (value == null)
                    contents = null;
                else
                    contents = Encoding.Unicode.GetBytes(value);
            }
        }

        /// <summary>
        /// Accepts upper and lower case. Any other character gives -1, which the hex setter turns
        /// into an ArgumentException.
        /// </summary>
        private static int HexInverseTable(char c)
        {
            if ((c >= '0') && (c <= '9')) return c - '0';
            if ((c >= 'A') && (c <= 'F')) return c - 'A' + 10;
            if ((c >= 'a') && (c <= 'f')) return c - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Destroys CryptoBlob's internal storage.
        /// </summary>
        public void DestroyContents()
        {
            if (contents != null)
            {
                // The bytes are zeroed before the reference is dropped, so they do not stay in
                // memory until the array is collected.
                Array.Clear(contents, 0, contents.Length);
                contents = null;
            }
        }

        /// <summary>
        /// CryptoBlob contents as an ASCII string.
        /// </summary>
        public string ASCII
        {
            get
            {
                if ((contents == null) || (contents.Length == 0))
                    return null;
                // Encoding.ASCII decodes any byte above 0x7F as '?', so round trips keep only
                // 7-bit data.
                return Encoding.ASCII.GetString(contents);
            }
            set
            {
                if (value == null)
                    contents = null;
                else
                    contents = Encoding.ASCII.GetBytes(value);
            }
        }
    }
}
