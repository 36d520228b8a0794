/// <summary>
/// Represents a deserializer of Client Hello messages.
/// </summary>
internal class ExtensionsDeserializer : MessageDeserializer<ClientHelloMessage>
{
	public ExtensionsDeserializer( ExtensionPolicy extensions)
		: base(extensions)
	{
	}

	protected override ClientHelloMessage ReadBody( IStreamBuffer input, MessageHeader meta)
	{
		// Fields are read in a fixed order: a 2-byte version, 32 random bytes, a one-byte-length
		// session id, a 2-byte-length cipher suite list, one-byte-length compression methods, then
		// extensions.
		NamedGroup clientVersion = (NamedGroup) input.ReadUInt16BigEndian();
		byte[] random = input.ReadBytes(32);
		byte legacySessionIdLength = input.ReadByte();
		Segment<byte> legacySessionId = ByteReaderExtensions.ReadBytes(input, legacySessionIdLength);
		ushort cipherSuitesLength = input.ReadUInt16BigEndian();
		// The length is in bytes and each suite takes two, so a length of 6 yields 3 suites.
		int cipherSuitesArrayLength = cipherSuitesLength/ 2;
		ushort[] cipherSuites = ByteReaderExtensions.ReadArray<ushort>(input, x
			=> x.ReadUInt16BigEndian(), cipherSuitesArrayLength);
		byte compressionMethodsLength = input.ReadByte();
		Segment<byte> legacyCompressionMethods = ByteReaderExtensions.ReadBytes(input, compressionMethodsLength);
		// ReadExtensions returns an empty set when the body ends here.
		Segment<TlsExtension> extensions = ReadExtensions(input, meta);

		return new ClientHelloMessage(meta, clientVersion, (Segment<byte>) random, legacySessionId, (Segment<ushort>) cipherSuites, legacyCompressionMethods, extensions);
	}
}
