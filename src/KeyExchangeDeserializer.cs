/// <summary>
/// Parses a body made of a one-byte-length request context followed by the shared extension block
/// into a KeyExchangeMessage, the layout KeyExchangeSerializer writes.
/// </summary>
internal class KeyExchangeDeserializer : MessageDeserializer<KeyExchangeMessage>
{
	public KeyExchangeDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}

	protected override KeyExchangeMessage ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		byte certificateRequestContextLength = input.ReadByte();
		Segment<byte> certificateRequestContext = ByteReaderExtensions.ReadBytes(input, certificateRequestContextLength);
		Segment<TlsExtension> extensions = ReadExtensions(input, meta);

		return new KeyExchangeMessage(meta, certificateRequestContext, extensions);
	}
}
