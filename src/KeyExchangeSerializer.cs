/// <summary>
/// Writes RequestContext with a one-byte length prefix, then the message's extension block.
/// </summary>
internal class KeyExchangeSerializer : MessageSerializer<KeyExchangeMessage>
{
	protected override void WriteBody( BinaryBuffer output, KeyExchangeMessage value)
	{
		output.WriteByte((byte) value.RequestContext.Count);
		ByteWriterExtensions.WriteBuffer(output, value.RequestContext);
		WriteExtensions(output, value);
	}
}
