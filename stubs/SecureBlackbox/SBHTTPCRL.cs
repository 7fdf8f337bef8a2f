// Stand-in for SecureBlackbox, namespace SBHTTPCRL: written from Document.Signer.API's calls.
using System;
using System.IO;
using SBCRLStorage;

namespace SBHTTPCRL
{
	public static class __Global
	{
		internal static bool Registered;

		// Lets certificate validators fetch CRLs from http(s) distribution points.
		public static void RegisterHTTPCRLRetrieverFactory() { Registered = true; }
	}

	public class TElHTTPCRLRetriever : TElCustomCRLRetriever
	{
		internal override byte[] Retrieve(string location)
		{
			var body = new MemoryStream();
			int status = new SBHTTPSClient.TElHTTPSClient { OutputStream = body }.Get(location);
			if (status != 200) throw new InvalidOperationException("HTTP " + status);
			return body.ToArray();
		}
	}
}
