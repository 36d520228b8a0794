using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from key exchange protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_DISCONNECT(1) <br/>
/// uint32   reason code <br/>
/// string   optional description <br/>
/// string   language tag <br/>
/// </para>
/// </remarks>
internal class DisconnectPacket : ChannelPacket {
    /// <summary> Disconnect reason. </summary>
    private readonly int reasonCode;

    /// <summary> Disconnect description. </summary>
    private readonly string message;

    /// <summary> Second string field of the packet. </summary>
    private readonly string languageTag;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        buffer.WriteInt32BigEndian(this.reasonCode);
        buffer.WriteString(this.message);
        buffer.WriteString(this.languageTag);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public DisconnectPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_DISCONNECT) {
        
        try {
            // disconnect reason
            this.reasonCode = buffer.ReadInt32BigEndian();
            // disconnect description
            try {
                // If the two strings are missing, which ReadBlockString reports as
                // ItemStateException, a fallback message and an empty language tag are used
                // instead of failing. A reason-only packet still parses.
                this.message = buffer.ReadBlockString();
                this.languageTag = buffer.ReadBlockString();
            } catch (ItemStateException) {
                this.message = StringLookup.GetString(120109);
                this.languageTag = "";
            }
        } catch (Exception e) {
            // Errors other than ItemStateException, such as a missing reason code, become a
            // ProtocolException.
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="code">Reason for disconnect.</param>
    /// <param name="description">Disconnect description.</param>
    public DisconnectPacket(SshDisconnectReason code, string description) : base(SshPacketType.SSH_MSG_DISCONNECT) {
        
        // The SshDisconnectReason value is cast directly to an int and sent as the reason code, so the
        // enum values must match the wire codes.
        this.reasonCode = (int)code;
        this.message = description;
        this.languageTag = "";
    }

    /// <summary> Read-only accessor to the reason code. </summary>
    public int ReasonCode {
        get {
            return this.reasonCode;
        }
    }

    /// <summary> Read-only accessor to the description. </summary>
    public string Message {
        get {
            return this.message;
        }
    }

    /// <summary>
    /// The property always returns false, so a reply is never requested for this packet.
    /// </summary>
    public override bool WantsReply {
        get {
            return false;
        }
    }
}
