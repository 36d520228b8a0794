using Rebex.Net.Protocols.Ssh.Packets;

/// <summary> SSH_MSG_KEX_DH_GEX_INIT packet from DH GEX kex method, as specified in RFC 4419. </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEX_DH_GEX_INIT <br/>
/// mpint       e, public value <br/>
/// </para>
/// </remarks>
internal class KexDhGexInitPacket : KexDhPacketBase {
    /// <summary>
    /// The layout is parsed entirely by KexDhPacketBase; this class only supplies the message type.
    /// </summary>
    public KexDhGexInitPacket(BinaryBuffer buffer) : base(buffer, SshPacketType.SSH_MSG_KEX_DH_GEX_INIT) {
    }

    public KexDhGexInitPacket(byte[] y) : base(y, SshPacketType.SSH_MSG_KEX_DH_GEX_INIT) {
    }
}
