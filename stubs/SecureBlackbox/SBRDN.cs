// Stand-in for SecureBlackbox, namespace SBRDN: written from Document.Signer.API's calls.
using System.Collections.Generic;

namespace SBRDN
{
	// A distinguished name as a list of (attribute OID, value) pairs; OIDs are DER content bytes.
	public class TElRelativeDistinguishedName
	{
		internal readonly List<byte[]> oids = new List<byte[]>();
		internal readonly List<byte[]> values = new List<byte[]>();

		public int Count { get { return oids.Count; } }
		public byte[] get_OIDs(int index) { return oids[index]; }
		public byte[] get_Values(int index) { return values[index]; }

		internal void Add(byte[] oid, byte[] value) { oids.Add(oid); values.Add(value); }
	}
}
