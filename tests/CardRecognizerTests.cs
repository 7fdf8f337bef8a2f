using System;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    public class CardRecognizerTests
    {
        static byte[] Bytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        // Card type by ATR from the ATR.xml beside the assembly. The class and ResolveCardType are
        // public but its constructors are internal (its callers need a PC/SC reader), hence Activator.
        [Theory]
        [InlineData("3B27008065A200010137", typeof(GemplusSmartCard))]
        [InlineData("3B7418000073667465", typeof(SafeSignSmartCard))]
        [InlineData("3BF81300008131FE454E53544A4156413184", typeof(NSTJavaSmartCard))]
        [InlineData("3B7D96000080318065B0831148C883009000", typeof(GemaltoSmartCard))]
        [InlineData("3BFB1300008131FE455452555354454447454944B9", typeof(TrustEdgeIDSmartCard))]
        [InlineData("3BF81300008131FE45504552534F4E414CF8", typeof(HalcomSmartCard))]
        [InlineData("3BB918008131FE9E8073FF614083000000DF", typeof(RSIdSmartCard))]
        [InlineData("3B8F8001804F0CA000000306030001000000006A", null)]
        public void ResolveCardType_ByAtr(string atr, Type expected)
        {
            var recognizer = (CardRecognizer)Activator.CreateInstance(typeof(CardRecognizer), true);

            IKnownSmartCards card = recognizer.ResolveCardType(Bytes(atr));

            Assert.Equal(expected, card?.GetType());
        }
    }
}
