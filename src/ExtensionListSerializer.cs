/// <summary>
/// Represents a serializer of the Encrypted Extensions message.
/// </summary>
internal class ExtensionListSerializer : MessageSerializer<EncryptedExtensionsMessage>
{
	protected override void WriteBody( BinaryBuffer output, EncryptedExtensionsMessage value)
	{
		// The body is only the extension block.
		WriteExtensions(output, value);
	}
}
