// Stand-in for SecureBlackbox, namespace SBHTTPSClient: written from Document.Signer.API's calls.
// HTTP(S) over System.Net.HttpWebRequest.
using System.IO;
using System.Net;

namespace SBHTTPSClient
{
	public class TElHTTPSClient
	{
		// Where Get writes the response body.
		public Stream OutputStream { get; set; }

		// Returns the HTTP status code; the body goes to OutputStream.
		public int Get(string url)
		{
			return Send(WebRequest.CreateHttp(url), OutputStream);
		}

		// POSTs body with the content type; the response body goes to output. Returns the HTTP status code.
		internal int Post(string url, string contentType, byte[] body, Stream output)
		{
			var request = WebRequest.CreateHttp(url);
			request.Method = "POST";
			request.ContentType = contentType;
			using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
			return Send(request, output);
		}

		static int Send(HttpWebRequest request, Stream output)
		{
			HttpWebResponse response;
			try { response = (HttpWebResponse)request.GetResponse(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
			using (response)
			{
				if (output != null) response.GetResponseStream().CopyTo(output);
				return (int)response.StatusCode;
			}
		}

		public void Dispose() { }
	}
}
