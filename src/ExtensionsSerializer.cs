/// <summary>
/// Represents a serializer of the Client Hello message.
/// </summary>
internal class ExtensionsSerializer : MessageSerializer<ClientHelloMessage>
{
	protected override void WriteBody( BinaryBuffer output, ClientHelloMessage value)
	{
		output.WriteUInt16BigEndian((ushort) value.LegacyVersion);
		ByteWriterExtensions.WriteBuffer(output, value.Random);
		output.WriteByte((byte) value.SessionId.Count);
		ByteWriterExtensions.WriteBuffer(output, value.SessionId);
		// The prefix is a byte count at two per suite, so 3 suites give 6.
		output.WriteUInt16BigEndian((ushort) (value.CipherSuites.Count * sizeof(ushort)));
		value.CipherSuites.ForEach(x => output.WriteUInt16BigEndian(x));
		// A fixed compression count of 1 is written before CompressionMethods.
		output.WriteByte(1);
		ByteWriterExtensions.WriteBuffer(output, value.CompressionMethods);
		WriteExtensions(output, value);
		// With a pre-shared key, this shortens the output by GetBindersLength() so the body ends
		// before the binders; without one, nothing changes.
		value.PreSharedKey.Switch(x => output.Length -= x.GetBindersLength(), () => { });
	}
}
