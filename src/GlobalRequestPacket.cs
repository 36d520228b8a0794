/*
 * Parses a global request into a name, a want-reply flag and all remaining bytes as an opaque
 * blob. WritePayload writes the three back in the same order.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class GlobalRequestPacket : ChannelPacket
{
    private string requestName;
    private bool wantReply;
    private byte[] data;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.requestName);
        buffer.WriteBool(this.wantReply);
        buffer.WriteBytes(this.data);
    }

    public bool WantReply
    {
        get
        {
            return this.wantReply;
        }
    }

    public GlobalRequestPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_GLOBAL_REQUEST)
    {
        try
        {
            this.requestName = packet.ReadBlockString();
            this.wantReply = packet.ReadBool();
            // Takes everything left in the buffer, so the request-specific data is kept raw and is
            // not interpreted.
            this.data = packet.ReadToEnd();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }
}
