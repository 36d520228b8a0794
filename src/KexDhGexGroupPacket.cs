using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEX_DH_GEX_REPLY packet carrying a host key.
/// </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEX_DH_GEX_REPLY <br/>
/// string      host key
/// </para>
/// </remarks>
internal class KexDhGexGroupPacket : ChannelPacket {
    /// <summary> Host key. </summary>
    private byte[] hostKey;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The stored bytes are written as one length-prefixed block, with the same layout the
        // parsing constructor reads.
        buffer.WriteBlock(this.hostKey);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public KexDhGexGroupPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY) {

        try {
            this.hostKey = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="primeGroup">Host key data.</param>
    public KexDhGexGroupPacket(byte[] primeGroup) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY) {
        this.hostKey = primeGroup;
    }

    /// <summary> Read-only accessor for host key. </summary>
    public byte[] HostKey {
        get {
            return this.hostKey;
        }
    }
}
