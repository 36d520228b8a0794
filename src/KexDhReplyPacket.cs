/*
 * Binds the shared reply layout to the key-exchange reply type, for both parsing and building.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal class KexDhReplyPacket : KexDhReplyBase
{
    public KexDhReplyPacket(BinaryBuffer packet) : base(packet, SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
    }

    public KexDhReplyPacket(byte[] hostKey, byte[] serverPublicValue, byte[] signature) : base(hostKey, serverPublicValue, signature, SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
    }
}
