/*
 * Describes an ASN.1 node that takes a tag, content bytes and child nodes, and accepts a
 * DerWriter.
 */
namespace Rebex.Security.Cryptography.Asn1 {

	interface IAsn1Node {
		void WriteTag(Asn1Type type, bool constructed, int tag);
		IAsn1Node AddChild(Asn1Type type, bool constructed, int tag);
		void WriteContent(byte[] data, int offset, int size);
		void Close2();
		void Accept(DerWriter writer);
	}
}
