/*
 * Carries one opaque byte block after byte 65, either built for sending or parsed from a received
 * packet.
 */
using System.Text;
using Rebex.Net;

internal class ExtensionDataMessage : SerializableBase
{
	private byte[] data;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 65);
		SerializableBase.WriteBytes(writer, this.data, false);
	}

	public byte[] Data
	{
		get
		{
			return this.data;
		}
	}

	public ExtensionDataMessage(byte[] data)
	{
		this.data = data;
	}

	public ExtensionDataMessage(byte[] buffer, int offset, int length)
	{
		// Takes no encoding argument and always reads with ASCII; only a byte block is read after
		// the leading byte.
		DataReader packetReader = new DataReader(buffer, offset, length, TextEncodings.AsciiEncoding);
		byte b = packetReader.ReadByte();
		if (b != 65)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.data = packetReader.ReadSmallBytes();
	}
}
