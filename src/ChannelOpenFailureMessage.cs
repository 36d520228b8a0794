/*
 * Round-trips a message with leading byte 92 holding a recipient channel, a numeric reason code, a
 * description and a language tag, in that wire order for both parsing and WriteTo.
 */
using System.Text;
using Rebex.Net;

internal class ChannelOpenFailureMessage : SerializableBase
{
	private uint recipientChannel;

	private uint reasonCode;

	private string description;

	private string languageTag;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 92);
		SerializableBase.WriteUInt32(writer, this.recipientChannel);
		SerializableBase.WriteUInt32(writer, this.reasonCode);
		SerializableBase.WriteString(writer, this.description);
		SerializableBase.WriteString(writer, this.languageTag);
	}

	public uint RecipientChannel
	{
		get
		{
			return this.recipientChannel;
		}
	}

	public uint ReasonCode
	{
		get
		{
			return this.reasonCode;
		}
	}

	public string Description
	{
		get
		{
			return this.description;
		}
	}

	/// <summary>
	/// Outgoing failures always carry an empty language tag; only the parsing constructor fills it
	/// from the wire, and no property exposes it.
	/// </summary>
	public ChannelOpenFailureMessage(uint recipientChannel, uint reasonCode, string description)
	{
		this.recipientChannel = recipientChannel;
		this.reasonCode = reasonCode;
		this.description = description;
		this.languageTag = "";
	}

	public ChannelOpenFailureMessage(byte[] buffer, int offset, int length, Encoding currentEncoding)
	{
		DataReader packetReader = new DataReader(buffer, offset, length, currentEncoding);
		byte b = packetReader.ReadByte();
		if (b != 92)
		{
			throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { b }));
		}
		// Fields are positional, so this order must stay in step with WriteTo.
		this.recipientChannel = packetReader.ReadUInt32();
		this.reasonCode = packetReader.ReadUInt32();
		this.description = packetReader.ReadString();
		this.languageTag = packetReader.ReadString();
	}
}
