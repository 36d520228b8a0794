using System;
using Rebex.Net;

internal class ChannelPacketHeader : SerializableBase
{
	private Rebex.Net.PacketType packetType;

	private uint remoteChannel;

	public override void Save(EncodedMemoryStream writer)
	{
		// The stored type is written as the message byte, followed by the remote channel.
		SerializableBase.WriteByte2(writer, (byte)this.packetType);
		SerializableBase.WriteUInt32(writer, this.remoteChannel);
	}

	public ChannelPacketHeader(Rebex.Net.PacketType packetType, uint remoteChannel)
	{
		// Only types whose body is just the channel number are allowed; others throw.
		switch (packetType)
		{
		case Rebex.Net.PacketType.SSH_MSG_CHANNEL_DATA:
		case Rebex.Net.PacketType.SSH_MSG_CHANNEL_EOF:
		case Rebex.Net.PacketType.SSH_MSG_CHANNEL_CLOSE:
		case Rebex.Net.PacketType.SSH_MSG_CHANNEL_SUCCESS:
		case Rebex.Net.PacketType.SSH_MSG_CHANNEL_FAILURE:
			break;
		default:
			throw new NotSupportedException();
		}
		this.packetType = packetType;
		this.remoteChannel = remoteChannel;
	}
}
