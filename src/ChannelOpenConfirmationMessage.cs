/*
 * Round-trips a four-field message with leading byte 91. One constructor parses a received packet
 * and the other builds one for sending. WriteTo emits the fields in the same order the parser
 * reads them: recipient channel, sender channel, initial window size, maximum packet size.
 */
using System.Text;
using Rebex.Net;

internal class ChannelOpenConfirmationMessage : SerializableBase
{
	private uint recipientChannel;

	private uint senderChannel;

	private uint initialWindowSize;

	private uint maximumPacketSize;

	public uint RecipientChannel
	{
		get
		{
			return this.recipientChannel;
		}
	}

	public uint SenderChannel
	{
		get
		{
			return this.senderChannel;
		}
	}

	public uint InitialWindowSize
	{
		get
		{
			return this.initialWindowSize;
		}
	}

	/// <summary>
	/// Exposes the unsigned wire value as int, clamping anything above int.MaxValue; for example
	/// 0xFFFFFFFF reads back as 2147483647, while 32768 is returned unchanged.
	/// </summary>
	public int MaximumPacketSize
	{
		get
		{
			if (this.maximumPacketSize <= 2147483647)
			{
				return (int)this.maximumPacketSize;
			}
			return 2147483647;
		}
	}

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 91);
		SerializableBase.WriteUInt32(writer, this.recipientChannel);
		SerializableBase.WriteUInt32(writer, this.senderChannel);
		SerializableBase.WriteUInt32(writer, this.initialWindowSize);
		SerializableBase.WriteUInt32(writer, this.maximumPacketSize);
	}

	public ChannelOpenConfirmationMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 91)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		// The four values are positional with no tags, so this reading order must match WriteTo.
		this.recipientChannel = packetReader.ReadUInt32();
		this.senderChannel = packetReader.ReadUInt32();
		this.initialWindowSize = packetReader.ReadUInt32();
		this.maximumPacketSize = packetReader.ReadUInt32();
	}

	public ChannelOpenConfirmationMessage(uint recipientChannel, uint senderChannel, uint initialWindowSize, uint maximumPacketSize)
	{
		this.recipientChannel = recipientChannel;
		this.senderChannel = senderChannel;
		this.initialWindowSize = initialWindowSize;
		this.maximumPacketSize = maximumPacketSize;
	}
}
