/*
 * Parses a Certificate message body: a one-byte-length request context, then a 24-bit-length list
 * of entries, each a 24-bit-length certificate followed by its extension block, which the shared
 * ReadExtensions parses.
 */
using System.Collections.Generic;

/// <summary>
/// Represents a deserializer of Certificate messages.
/// </summary>
internal class CertificateMessageDeserializer : MessageDeserializer<CertificateMessage>
{
	#region Constants

	private const string InvalidCertificateEntryLength = "Deserializer - invalid length of the certificate entry.";

	#endregion

	public CertificateMessageDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}

	protected override CertificateMessage ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		byte certificateRequestContextLength = input.ReadByte();
		Segment<byte> certificateRequestContext = ByteReaderExtensions.ReadBytes(input, certificateRequestContextLength);
		// index counts bytes consumed inside the list, and each field's size is added before the
		// field is read, so an entry that overruns certificateListLength throws a decode error.
		// Example: a list length of 10 with a 3-byte certificate and 2 extension bytes reaches 3,
		// 6, 8, then 10.
		int index = 0;
		int certificateListLength = (int) ByteReaderExtensions.ReadUInt24(input);
		List<CertificateEntry> entries = new List<CertificateEntry>();

		while (index < certificateListLength) {
			index += 3;

			if (index > certificateListLength)
				throw new Tls13DecodeErrorException(InvalidCertificateEntryLength);

			UInt24 abstractCertificate = ByteReaderExtensions.ReadUInt24(input);

			index += (int) abstractCertificate;

			if (index > certificateListLength)
				throw new Tls13DecodeErrorException(InvalidCertificateEntryLength);

			Segment<byte> raw = ByteReaderExtensions.ReadBytes(input, (int) abstractCertificate);

			index += 2;
			ushort extensionsLength = input.ReadUInt16BigEndian();

			index += extensionsLength;

			if (index > certificateListLength)
				throw new Tls13DecodeErrorException(InvalidCertificateEntryLength);

			// Steps back over the extensions length so ReadExtensions reads that prefix itself.
			input.Position2 -= 2;

			Segment<TlsExtension> extensions = ReadExtensions(input, meta);
			// Entries read here always use ProtocolFlag.X509 and an empty first segment.
			CertificateEntry entry = new CertificateEntry(ProtocolFlag.X509, Segment<byte>.Empty, raw, extensions);

			entries.Add(entry);
		}

		return new CertificateMessage(meta, certificateRequestContext, (Segment<CertificateEntry>) entries.ToArray());
	}
}
