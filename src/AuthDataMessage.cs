/*
 * Carries one opaque byte block after the message byte 61. It is either built from caller bytes
 * for sending or parsed from a received packet whose leading byte must be 61.
 */
using System.Text;
using Rebex.Net;

internal class AuthDataMessage : SerializableBase
{
	private byte[] data;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 61);
		SerializableBase.WriteBytes(writer, this.data, false);
	}

	public byte[] Data
	{
		get
		{
			return this.data;
		}
	}

	public AuthDataMessage(byte[] data)
	{
		this.data = data;
	}

	public AuthDataMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		// Any other leading byte raises SshException with ProtocolError, so a mismatched packet
		// never yields a half-filled message.
		byte b = packetReader.ReadByte();
		if (b != 61)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.data = packetReader.ReadSmallBytes();
	}
}
