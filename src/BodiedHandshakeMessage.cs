/// <summary>
/// A handshake message holding a raw body, with a lookup that reads the body as a sequence of
/// extensions, each a big-endian 16-bit type, a 16-bit length and that many data bytes, and returns
/// the data of the first entry of the requested type.
/// </summary>
internal abstract class BodiedHandshakeMessage : HandshakeMessage3
{
	protected const long ValueMask1 = 584408090732398591L;
	protected const long ValueMask2 = 289079130408878080L;
	protected const long ValueMask3 = 211106568599552L;
	protected const long ValueMask4 = 8926398345262397440L;
	protected const long ValueMask5 = 296960497402511360L;
	protected const long ValueMask6 = 8349673709144899584L;
	protected const long ValueMask7 = 2073L;
	protected const long ValueMask8 = 196992L;
	protected const long ValueMask9 = 5764607523035287595L;

	protected byte[] body;

	public BodiedHandshakeMessage(TlsContentType2 handshakeType)
		: base(handshakeType)
	{
	}

	public byte[] Body
	{
		get { return body; }
	}

	public byte[] FindExtension(ExtensionType3 type)
	{
		if (body == null)
			return null;

		BinaryBuffer reader = new BinaryBuffer(body);
		// The loop runs only while at least two bytes remain, and null comes back when no entry
		// matches or the body is null.
		int limit = reader.Length - 1;

		while (reader.Position2 < limit)
		{
			ExtensionType3 extensionType = (ExtensionType3)reader.ReadUInt16BigEndian();
			int extensionLength = reader.ReadUInt16BigEndian();

			if (extensionType == type)
				return reader.ReadBytes(extensionLength);

			reader.Advance(extensionLength);
		}

		return null;
	}
}
