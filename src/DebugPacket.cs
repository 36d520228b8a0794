using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH packets from key exchange protocol.
/// </summary>
/// <remarks>
/// <para>
/// SSH_MSG_DEBUG(4) <br/>
/// boolean   always display <br/>
/// string    debug message <br/>
/// string    language tag <br/>
/// </para>
/// </remarks>
internal class DebugPacket : ChannelPacket {
    /// <summary> Always-display flag. </summary>
    private readonly bool alwaysDisplay;

    /// <summary> Debug message. </summary>
    private readonly string message;

    ///<summary> Language tag. </summary>
    private readonly string languageTag;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The write order is the flag, then the message, then the language tag, and it must match
        // the read order in the parsing constructor.
        buffer.WriteBool(this.alwaysDisplay);
        buffer.WriteString(this.message);
        buffer.WriteString(this.languageTag);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public DebugPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_DEBUG) {
        
        try {
            // always display flag
            this.alwaysDisplay = buffer.ReadBool();
            // debug message
            this.message = buffer.ReadBlockString();
            // language tag
            this.languageTag = buffer.ReadBlockString();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="alwaysDisplay">Tells whether the receiver should display debug message even if "always display" flag is set to false.</param>
    /// <param name="description">Debug message in human-readable form.</param>
    public DebugPacket(bool alwaysDisplay, string description) : base(SshPacketType.SSH_MSG_DEBUG) {
        
        this.alwaysDisplay = alwaysDisplay;
        this.message = description;
        // Locally built debug packets always send an empty language tag.
        this.languageTag = "";
    }
}
