using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from key exchange protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_UNIMPLEMENTED(3) <br/>
/// uint32  packet sequence number <br/>
/// </para>
/// </remarks>
internal class UnimplementedPacket : ChannelPacket {
    /// <summary> Sequence number. </summary>
    private readonly uint sequenceNumber;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The number is written as an unsigned 32-bit value, so the full uint range survives,
        // which a signed write would not allow.
        buffer.WriteUInt32BigEndian(this.sequenceNumber);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public UnimplementedPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_UNIMPLEMENTED) {
        
        try {
            // Reading as unsigned keeps sequence numbers of 2^31 and above positive.
            this.sequenceNumber = buffer.ReadUInt32BigEndian();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="sequenceNumber">Sequence number of the unimplemented packet.</param>
    public UnimplementedPacket(uint sequenceNumber) : base(SshPacketType.SSH_MSG_UNIMPLEMENTED) {
        this.sequenceNumber = sequenceNumber;
    }

    /// <summary> Read-only accessor to the sequence number. </summary>
    public uint SequenceNumber {
        get {
            return this.sequenceNumber;
        }
    }
}
