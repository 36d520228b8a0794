/*
 * Writes a Certificate body in the layout the deserializer reads: CertificateList with a one-byte
 * count, the 24-bit total size of CertificateEntries, then each entry.
 */
using System.Collections.Generic;

/// <summary>
/// Represents a serializer of the Certificate message.
/// </summary>
internal class CertificateSerializer : MessageSerializer<CertificateMessage>
{
	protected override void WriteBody( BinaryBuffer output, CertificateMessage value)
	{
		output.WriteByte((byte) value.CertificateList.Count);
		ByteWriterExtensions.WriteBuffer(output, value.CertificateList);
		ByteWriterExtensions.WriteUInt24(output, (UInt24) SizeExtensions.TotalSize((IEnumerable<CertificateEntry>) value.CertificateEntries));

		value.CertificateEntries.ForEach(val => {
			Segment<byte> list = val.SelectBytes();
			// Each entry gets a 24-bit length of its SelectBytes() output, those bytes, then its
			// extensions.
			ByteWriterExtensions.WriteUInt24(output, (UInt24) list.Count);
			ByteWriterExtensions.WriteBuffer(output, list);
			WriteExtensions(output, val.ExtensionSet);
		});
	}
}
