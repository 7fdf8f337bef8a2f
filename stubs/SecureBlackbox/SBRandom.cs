// Stand-in for SecureBlackbox, namespace SBRandom: written from Document.Signer.API's calls.
using System.Security.Cryptography;

namespace SBRandom
{
	public static class __Global
	{
		// A random value below max (any value when max is 0).
		public static uint SBRndGenerate(uint max)
		{
			byte[] b = new byte[4];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
			uint v = System.BitConverter.ToUInt32(b, 0);
			return max == 0 ? v : v % max;
		}
	}
}
