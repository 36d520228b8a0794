/*
 * Key-exchange init message with a single encoded payload, either parsed from a buffer or given as
 * bytes.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal class KexDhInitPacket : KexDhPacketBase
{
    public KexDhInitPacket(BinaryBuffer packet) : base(packet, SshPacketType.SSH_MSG_KEXDH_INIT)
    {
    }

    public KexDhInitPacket(byte[] e) : base(e, SshPacketType.SSH_MSG_KEXDH_INIT)
    {
    }
}
