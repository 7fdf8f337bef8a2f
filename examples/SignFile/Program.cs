using System;
using Document.Signer.API.PDF;

// Signs a file with the card's certificate through SignerPdf.
// Usage: SignFile.exe LIBRARY READER PIN INPUT OUTPUT pdf|bin|xml
static class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 6)
		{
			Console.Error.WriteLine("usage: SignFile.exe LIBRARY READER PIN INPUT OUTPUT pdf|bin|xml");
			return 2;
		}
		var signer = new SignerPdf(args[0], args[1], "en-US");
		ResultCode result = args[5] == "xml"
			? signer.SignXml(args[3], args[4], args[2])
			: signer.Sign(args[3], args[4], args[2], args[5] == "pdf", true);
		Console.WriteLine(result + (result == ResultCode.Ok ? "" : ": " + signer.ResultDescription(result)));
		return result == ResultCode.Ok ? 0 : 1;
	}
}
