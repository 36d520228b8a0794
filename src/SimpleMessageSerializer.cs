/// <summary>
/// Represents a serializer of the Certificate Verify message.
/// </summary>
internal class SimpleMessageSerializer : MessageSerializer<CertificateVerifyMessage>
{
	protected override void WriteBody( BinaryBuffer output, CertificateVerifyMessage value)
	{
		output.WriteUInt16BigEndian((ushort) value.SignatureScheme);
		output.WriteUInt16BigEndian((ushort)value.Signature.Count);
		ByteWriterExtensions.WriteBuffer(output, value.Signature);
	}
}
