// Stand-in for SecureBlackbox, namespace SBHTTPOCSPClient: written from Document.Signer.API's calls.
using System;
using System.IO;
using SBOCSPClient;

namespace SBHTTPOCSPClient
{
	public static class __Global
	{
		internal static bool Registered;

		// Lets certificate validators ask the OCSP responders named in certificates over HTTP.
		public static void RegisterHTTPOCSPClientFactory() { Registered = true; }
	}

	public class TElHTTPOCSPClient : TElOCSPClient
	{
		internal override byte[] Send(string location, byte[] request)
		{
			var body = new MemoryStream();
			int status = new SBHTTPSClient.TElHTTPSClient().Post(location, "application/ocsp-request", request, body);
			if (status != 200) throw new InvalidOperationException("HTTP " + status);
			return body.ToArray();
		}
	}
}
