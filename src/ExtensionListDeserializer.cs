/// <summary>
/// Parses an Encrypted Extensions body as nothing but the shared extension block, which is empty
/// when the body has no bytes.
/// </summary>
internal class ExtensionListDeserializer : MessageDeserializer<EncryptedExtensionsMessage>
{
	public ExtensionListDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}

	protected override EncryptedExtensionsMessage ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		Segment<TlsExtension> extensions = ReadExtensions(input, meta);

		return new EncryptedExtensionsMessage(meta, extensions);
	}
}
