using System;
using System.Text;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from key exchange protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_IGNORE(2) <br/>
/// string  ignored data <br/>
/// </para>
/// </remarks>
internal class IgnorePacket : ChannelPacket {
    /// <summary> Ignored data. </summary>
    private readonly byte[] data;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        
        // A null data array is written as a zero length, so the peer reads it as an empty block.
        if (this.data != null) {
            buffer.WriteBlock(this.data);
        } else {
            buffer.WriteInt32BigEndian(0);
        }
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public IgnorePacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_IGNORE) {
        
        try {
            this.data = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="data">Ignored data.</param>
    public IgnorePacket(byte[] data) : base(SshPacketType.SSH_MSG_IGNORE) {
        this.data = data;
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="data">Ignored data.</param>
    public IgnorePacket(string data) : base(SshPacketType.SSH_MSG_IGNORE) {
        // A string payload is sent as its UTF-8 bytes. This throws if the string is null.
        this.data = Encoding.UTF8.GetBytes(data);
    }
}
