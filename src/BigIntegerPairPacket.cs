using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Base of all packets containing two encoded values (such as safe prime and generator).
/// </summary>
/// <remarks>
/// <para>
/// byte        xxx <br/>
/// byte[n1]    first value <br/>
/// byte[n2]    second value <br/>
/// </para>
/// </remarks>
internal class BigIntegerPairPacket : ChannelPacket {
    /// <summary> First value. </summary>
    private readonly byte[] firstValue;

    /// <summary> Second value. </summary>
    private readonly byte[] secondValue;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // WriteEncodedBytes is paired with ReadEncodedBytes in the parsing constructor, so the
        // two encodings must stay matched.
        buffer.WriteEncodedBytes(this.firstValue);
        buffer.WriteEncodedBytes(this.secondValue);
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="first">First value.</param>
    /// <param name="second">Second value.</param>
    /// <param name="packetType">Type of this packet.</param>
    public BigIntegerPairPacket(byte[] first, byte[] second, SshPacketType packetType) : base(packetType) {
        this.firstValue = first;
        this.secondValue = second;
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    /// <param name="packetType">Type of this packet.</param>
    public BigIntegerPairPacket(BinaryBuffer buffer, SshPacketType packetType) : base(packetType) {

        try {
            // The first value has to be read in full before the second, because each read moves
            // the buffer position forward.
            this.firstValue = buffer.ReadEncodedBytes();
            this.secondValue = buffer.ReadEncodedBytes();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Read-only accessor for the first value. </summary>
    public byte[] FirstValue {
        get {
            return this.firstValue;
        }
    }

    /// <summary> Read-only accessor for the second value. </summary>
    public byte[] SecondValue {
        get {
            return this.secondValue;
        }
    }
}
