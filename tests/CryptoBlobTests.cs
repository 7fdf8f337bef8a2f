/*
 * Checks how CryptoBlob converts bytes. Setting one form (hex, Base64, UTF-8 or UTF-16 text)
 * changes the bytes that every other form reads back, and CreateObject copies a slice of a
 * caller's array. The second test shows that the blob is isolated both from the array it was built
 * from and from the array its ByteArray getter returns. It also shows how hex input with a bad
 * digit or an odd length is handled.
 */
using System;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    public class CryptoBlobTests
    {
        // CryptoBlob shows the same bytes as hex, Base64, byte array and text.
        [Fact]
        public void Conversions()
        {
            var blob = new CryptoBlob { HexString = "3f00A1" };
            Assert.Equal(new byte[] { 0x3F, 0x00, 0xA1 }, blob.ByteArray);
            // Hex is read without regard to case and is always written back in upper case.
            Assert.Equal("3F00A1", blob.HexString);
            Assert.Equal("PwCh", blob.Base64String);

            blob.UTF8String = "Šabac";
            // 'Š' takes the two UTF-8 bytes C5 A0, so five characters give six bytes.
            Assert.Equal("C5A061626163", blob.HexString);
            blob.UnicodeString = "Ab";
            // UnicodeString stores UTF-16 little-endian, so 'A' becomes 41 00.
            Assert.Equal("41006200", blob.HexString);
            blob.Base64String = "SGk=";
            Assert.Equal("Hi", blob.ASCII);

            // Offset 1 and count 2 take the bytes 2 and 3 of the four.
            Assert.Equal("0203", CryptoBlob.CreateObject(new byte[] { 1, 2, 3, 4 }, 1, 2).HexString);
            // An empty array gives a null hex string, not an empty one.
            Assert.Null(CryptoBlob.CreateObject(new byte[0]).HexString);
        }

        // The blob keeps its own copy, and a bad hex digit is refused with its character named.
        [Fact]
        public void CopiesAndRejectsBadHex()
        {
            var raw = new byte[] { 1, 2 };
            var blob = CryptoBlob.CreateObject(raw);
            raw[0] = 9;
            // The getter hands out a copy as well, so writing into it leaves the blob's bytes
            // unchanged.
            blob.ByteArray[1] = 9;
            Assert.Equal("0102", blob.HexString);

            var error = Assert.Throws<ArgumentException>(() => blob.HexString = "0G");
            // ParamName carries the offending character, not a property name.
            Assert.Equal("G", error.ParamName);
            Assert.StartsWith("The hexadecimal string contains an invalid character.", error.Message);
            blob.HexString = "ABC";
            // With an odd number of digits the last one is padded with 0, so "ABC" gives AB C0.
            Assert.Equal(new byte[] { 0xAB, 0xC0 }, blob.ByteArray);
            blob.DestroyContents();
            Assert.Null(blob.ByteArray);
        }
    }
}
