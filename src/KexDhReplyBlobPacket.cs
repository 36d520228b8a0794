using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEXDH_REPLY packet carrying a single data blob.
/// </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEXDH_REPLY <br/>
/// string      payload <br/>
/// </para>
/// </remarks>
internal class KexDhReplyBlobPacket : ChannelPacket {
    /// <summary> Payload data. </summary>
    private readonly byte[] payloadBlob;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The payload goes out as one length-prefixed block with no other fields.
        buffer.WriteBlock(this.payloadBlob);
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="payload">Payload data.</param>
    public KexDhReplyBlobPacket(byte[] payload) : base(SshPacketType.SSH_MSG_KEXDH_REPLY) {
        this.payloadBlob = payload;
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public KexDhReplyBlobPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEXDH_REPLY) {

        try {
            // Everything after the type is taken as a single block, and the bytes inside are not
            // interpreted.
            this.payloadBlob = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Read-only accessor for payload data. </summary>
    public byte[] PayloadBlob {
        get {
            return this.payloadBlob;
        }
    }
}
