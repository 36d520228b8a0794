/*
 * Window-adjust message whose body is only the number of bytes to add, written as one unsigned
 * big-endian 32-bit value.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelWindowAdjustPacket : ChannelMessageBase
{
    private readonly uint bytesToAdd;

    public override void WriteBody(BinaryBuffer buffer)
    {
        buffer.WriteUInt32BigEndian(this.bytesToAdd);
    }

    public ChannelWindowAdjustPacket(uint bytes) : base(SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST)
    {
        this.bytesToAdd = bytes;
    }
}
