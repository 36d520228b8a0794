/*
 * Writes only the type byte and recipient channel number of a channel message, with nothing after
 * them.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelPacketHeader : SerializableBase
{
	private SshPacketType packetType;

	private uint remoteChannel;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, (byte)this.packetType);
		SerializableBase.WriteUInt32(writer, this.remoteChannel);
	}

	public ChannelPacketHeader(SshPacketType packetType, uint remoteChannel)
	{
		// Only these five types are accepted; any other type throws NotSupportedException before
		// any field is set.
		switch (packetType)
		{
		case SshPacketType.SSH_MSG_CHANNEL_DATA:
		case SshPacketType.SSH_MSG_CHANNEL_EOF:
		case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
		case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
		case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
			break;
		default:
			throw new NotSupportedException();
		}
		this.packetType = packetType;
		this.remoteChannel = remoteChannel;
	}
}
