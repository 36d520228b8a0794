using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEX_DH_GEX_REPLY packet from DH GEX kex method, as specified in RFC 4419.
/// </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEX_DH_GEX_REPLY <br/>
/// string      server public host key and certificates <br/>
/// mpint       f, server's public value <br/>
/// string      signed exchange hash <br/>
/// </para>
/// </remarks>
internal class KexDhGexReplyPacket : KexDhReplyBase {
    /// <summary>
    /// Parsing is done by KexDhReplyBase, with SSH_MSG_KEX_DH_GEX_REPLY passed as the packet type.
    /// </summary>
    public KexDhGexReplyPacket(BinaryBuffer buffer) : base(buffer, SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY) {
    }

    public KexDhGexReplyPacket(byte[] publicKey, byte[] f, byte[] packetSignature) : base(publicKey, f, packetSignature, SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY) {
    }
}
