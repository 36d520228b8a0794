/*
 * Request-failure message with an empty payload; only its packet type is sent.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal class RequestFailurePacket : ChannelPacket
{
    protected override void WritePayload(BinaryBuffer buffer)
    {
    }

    public RequestFailurePacket() : base(SshPacketType.SSH_MSG_REQUEST_FAILURE)
    {
    }
}
