/*
 * Round-trips a message with leading byte 93 holding a recipient channel and a count of bytes to
 * add, written and read in that order. One constructor builds it for sending, and the other parses
 * a received packet.
 */
using System.Text;
using Rebex.Net;

internal class WindowAdjustMessage : SerializableBase
{
	private uint recipientChannel;

	private uint bytesToAdd;

	public uint RecipientChannel
	{
		get
		{
			return this.recipientChannel;
		}
	}

	public uint BytesToAdd
	{
		get
		{
			return this.bytesToAdd;
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 93);
		SerializableBase.WriteUInt32(writer, this.recipientChannel);
		SerializableBase.WriteUInt32(writer, this.bytesToAdd);
	}

	public WindowAdjustMessage(uint recipientChannel, uint bytesToAdd)
	{
		this.recipientChannel = recipientChannel;
		this.bytesToAdd = bytesToAdd;
	}

	public WindowAdjustMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 93)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		// Both values are positional uint32 fields, so this order must match WriteTo.
		this.recipientChannel = packetReader.ReadUInt32();
		this.bytesToAdd = packetReader.ReadUInt32();
	}
}
