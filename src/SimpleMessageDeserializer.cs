/// <summary>
/// Represents a deserializer of Certificate Verify messages.
/// </summary>
internal class SimpleMessageDeserializer : MessageDeserializer<CertificateVerifyMessage>
{
	public SimpleMessageDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}
	/// <summary>
	/// Reads a 2-byte scheme cast to CipherSuite, a 2-byte signature length and that many signature
	/// bytes; there is no extension block, matching SimpleMessageSerializer.
	/// </summary>
	protected override CertificateVerifyMessage ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		CipherSuite algorithm = (CipherSuite) input.ReadUInt16BigEndian();
		ushort signatureLength = input.ReadUInt16BigEndian();
		Segment<byte> signature = ByteReaderExtensions.ReadBytes(input, signatureLength);

		return new CertificateVerifyMessage(meta, algorithm, signature);
	}
}
