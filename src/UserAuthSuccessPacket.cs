/*
 * Authentication-success message with an empty payload; only its packet type is sent.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthSuccessPacket : ChannelPacket
{
    protected override void WritePayload(BinaryBuffer buffer)
    {
    }

    public UserAuthSuccessPacket() : base(SshPacketType.SSH_MSG_USERAUTH_SUCCESS)
    {
    }
}
