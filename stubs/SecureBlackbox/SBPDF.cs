// Stand-in for SecureBlackbox, namespace SBPDF: written from Document.Signer.API's calls.
// The PDF work is done by iTextSharp.LGPLv2.Core.
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.pdf;
using System.util;

namespace SBPDF
{
	public enum TSBPDFWidgetBackgroundStyle { pbsDefault, pbsNoBackground, pbsCustom }

	public static class __Global
	{
		public static void Initialize() { }
	}

	public class TElPDFImage
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public byte[] Data { get; set; }
	}

	public class TElPDFSignatureWidgetProps
	{
		public bool AutoText { get; set; }
		public bool ShowTimestamp { get; set; }
		public string Header { get; set; }
		public string SignerCaption { get; set; }
		public string SignerInfo { get; set; }
		public string AlgorithmCaption { get; set; }
		public string AlgorithmInfo { get; set; }
		public bool ShowOnAllPages { get; set; }
		public bool Print { get; set; }
		public bool AutoPos { get; set; }
		public int OffsetX { get; set; }
		public int OffsetY { get; set; }
		public bool AutoSize { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public TSBPDFWidgetBackgroundStyle BackgroundStyle { get; set; }
		public TElPDFImage Background { get; } = new TElPDFImage();
		public bool AutoStretchBackground { get; set; }
		public double StretchX { get; set; }
		public double StretchY { get; set; }
	}

	// What a security handler gives the document when it signs: see SBPDFSecurity.
	public class TElPDFSecurityHandler
	{
		public string CustomName { get; set; }
		public virtual void Dispose() { }

		internal virtual string SubFilter { get { throw new NotSupportedException("The handler does not sign"); } }
		// Checks the signer and gathers what goes into the signature; returns the size it needs.
		internal virtual int Prepare() { throw new NotSupportedException("The handler does not sign"); }
		// The signature (Contents) over the signed byte ranges.
		internal virtual byte[] Sign(byte[] data, DateTime signingTime) { throw new NotSupportedException("The handler does not sign"); }
	}

	public class TElPDFSignature
	{
		public int ExtraSpace { get; set; }
		public DateTime SigningTime { get; set; }
		public TElPDFSecurityHandler Handler { get; set; }
		public bool Invisible { get; set; }
		public TElPDFSignatureWidgetProps WidgetProps { get; } = new TElPDFSignatureWidgetProps();

		// Adds this signature to the PDF as an incremental update (invisible signature field).
		internal byte[] Apply(byte[] pdf)
		{
			int size = Handler.Prepare() + ExtraSpace;
			var reader = new PdfReader(pdf);
			var output = new MemoryStream();
			PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
			PdfSignatureAppearance sap = stamper.SignatureAppearance;
			sap.SignDate = SigningTime.ToLocalTime();
			var dic = new PdfSignature(new PdfName(Handler.CustomName ?? "Adobe.PPKLite"), new PdfName(Handler.SubFilter));
			dic.Date = new PdfDate(sap.SignDate);
			sap.CryptoDictionary = dic;
			sap.PreClose(new NullValueDictionary<PdfName, int> { [PdfName.Contents] = size * 2 + 2 });
			var data = new MemoryStream();
			Stream range = sap.RangeStream;
			byte[] buf = new byte[8192];
			int n;
			while ((n = range.Read(buf, 0, buf.Length)) > 0) data.Write(buf, 0, n);
			byte[] contents = Handler.Sign(data.ToArray(), SigningTime);
			if (contents.Length > size) throw new InvalidOperationException("The signature does not fit into the space reserved for it");
			byte[] padded = new byte[size];
			Array.Copy(contents, padded, contents.Length);
			var update = new PdfDictionary();
			update.Put(PdfName.Contents, new PdfString(padded).SetHexWriting(true));
			sap.Close(update);
			reader.Close();
			return output.ToArray();
		}
	}

	// The document is read from the stream given to Open; Close(true) writes it back there with its new signatures.
	public class TElPDFDocument
	{
		Stream stream;
		byte[] pdf;
		readonly List<TElPDFSignature> signatures = new List<TElPDFSignature>();

		public void Open(Stream stream)
		{
			var ms = new MemoryStream();
			stream.Position = 0;
			stream.CopyTo(ms);
			pdf = ms.ToArray();
			new PdfReader(pdf).Close();
			this.stream = stream;
		}

		public bool Encrypted
		{
			get
			{
				var reader = new PdfReader(pdf);
				try { return reader.IsEncrypted(); } finally { reader.Close(); }
			}
		}

		public int AddSignature()
		{
			signatures.Add(new TElPDFSignature());
			return signatures.Count - 1;
		}

		public TElPDFSignature get_Signatures(int index) { return signatures[index]; }

		// A signature without a handler has nothing to sign with and is left out.
		public void Close(bool save)
		{
			if (stream == null) return;
			Stream s = stream;
			stream = null;
			if (!save) return;
			byte[] result = pdf;
			foreach (TElPDFSignature sig in signatures)
				if (sig.Handler != null) result = sig.Apply(result);
			s.Position = 0;
			s.SetLength(0);
			s.Write(result, 0, result.Length);
			s.Flush();
		}

		public void Dispose() { stream = null; }
	}
}
