/*
 * Round-trips a message with leading byte 64 made of two 32-bit values, a type string and a
 * language tag; the build constructor fixes the tag to empty.
 */
using System.Text;
using Rebex.Net;

internal class ChannelOpenMessage : SerializableBase
{
	private int firstValue;

	private int secondValue;

	private string channelType;

	private string languageTag;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 64);
		// The signed values are cast to uint for writing and read back as Int32, so the bit
		// pattern survives; -1 is written as 0xFFFFFFFF and parsed again as -1.
		SerializableBase.WriteUInt32(writer, (uint)this.firstValue);
		SerializableBase.WriteUInt32(writer, (uint)this.secondValue);
		SerializableBase.WriteString(writer, this.channelType);
		SerializableBase.WriteString(writer, this.languageTag);
	}

	public string ChannelType
	{
		get
		{
			return this.channelType;
		}
	}

	public ChannelOpenMessage(int firstValue, int secondValue, string channelType)
	{
		this.firstValue = firstValue;
		this.secondValue = secondValue;
		this.channelType = channelType;
		this.languageTag = "";
	}

	public ChannelOpenMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 64)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		this.firstValue = packetReader.ReadInt32();
		this.secondValue = packetReader.ReadInt32();
		// The strings follow the two numbers; the language tag is read but not exposed.
		this.channelType = packetReader.ReadString();
		this.languageTag = packetReader.ReadString();
	}
}
