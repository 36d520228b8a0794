/*
 * Holds an algorithm name and a key blob, written as a string and then a length-prefixed block,
 * and parsed back in the same order. One constructor parses a received buffer and the other builds
 * from given values.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthPkOkPacket : ChannelPacket
{
    private string algorithmName;
    private byte[] keyBlob;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.algorithmName);
        buffer.WriteBlock(this.keyBlob);
    }

    public UserAuthPkOkPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
    {
        try
        {
            this.algorithmName = packet.ReadBlockString();
            this.keyBlob = packet.ReadBlock();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public UserAuthPkOkPacket(string algorithmName, byte[] blob) : base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
    {
        this.algorithmName = algorithmName;
        this.keyBlob = blob;
    }
}
