// Stand-in for SecureBlackbox, namespace SBX509Ext: written from Document.Signer.API's calls.
namespace SBX509Ext
{
	public enum TSBGeneralName { gnRFC822Name, gnDNSName, gnDirectoryName, gnEdiPartyName, gnUniformResourceIdentifier, gnIPAddress, gnRegisteredID, gnOtherName, gnUnknown }

	public class TElKeyUsageExtension
	{
		public bool DigitalSignature { get; internal set; }
		public bool NonRepudiation { get; internal set; }
	}

	public class TElCertificateExtensions
	{
		// Bit 4 (value 4): the key usage extension is present.
		public int Included { get; internal set; }
		public TElKeyUsageExtension KeyUsage { get; internal set; }
	}
}
