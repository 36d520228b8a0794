/*
 * Base for messages that carry only a fixed packet type and write their own body into a
 * BinaryBuffer through WriteBody.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class ChannelMessageBase
{
    private readonly SshPacketType messageType;

    public ChannelMessageBase(SshPacketType packetType)
    {
        this.messageType = packetType;
    }

    public abstract void WriteBody(BinaryBuffer p0);

    public SshPacketType MessageType
    {
        get
        {
            return this.messageType;
        }
    }
}
