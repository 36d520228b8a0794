/*
 * Bare message consisting only of byte 82. The parser checks the leading byte and ignores anything
 * after it, and the parameterless constructor builds one for sending.
 */
using System.Text;
using Rebex.Net;

internal class ChannelSuccessMessage : SerializableBase
{
	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 82);
	}

	public ChannelSuccessMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 82)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
	}

	public ChannelSuccessMessage()
	{
	}
}
