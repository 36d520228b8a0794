using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEX_DH_GEX_REQUEST packet with sizes and a description.
/// </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEX_DH_GEX_REQUEST <br/>
/// uint32      minimal number of bits <br/>
/// uint32      preferred number of bits <br/>
/// string      description <br/>
/// string      empty string <br/>
/// </para>
/// </remarks>
internal class KexDhGexRequestPacket : ChannelPacket {
    /// <summary> Minimal number of bits. </summary>
    private int minimumBits;

    /// <summary> Preferred number of bits. </summary>
    private int preferredBits;

    /// <summary> Description. </summary>
    private string description;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {

        // The trailing empty string is always written, and the parsing constructor reads a second
        // string and discards it, so both sides keep the same layout.
        buffer.WriteInt32BigEndian(this.minimumBits);
        buffer.WriteInt32BigEndian(this.preferredBits);
        buffer.WriteString(this.description);
        buffer.WriteString("");
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public KexDhGexRequestPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST) {

        try {
            this.minimumBits = buffer.ReadInt32BigEndian();
            this.preferredBits = buffer.ReadInt32BigEndian();
            this.description = buffer.ReadBlockString();
            // This second string is read only to move the buffer past it; its content is not
            // stored.
            buffer.ReadBlockString();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of this object. </summary>
    /// <param name="minimum">Minimal number of bits. </param>
    /// <param name="preferred">Preferred number of bits. </param>
    /// <param name="description">Description. </param>
    public KexDhGexRequestPacket(int minimum, int preferred, string description) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REQUEST) {

        this.minimumBits = minimum;
        this.preferredBits = preferred;
        this.description = description;
    }

    /// <summary>Read-only minimal number of bits</summary>
    public int MinimumBits {
        get {
            return this.minimumBits;
        }
    }

    /// <summary>Read-only preferred number of bits</summary>
    public int PreferredBits {
        get {
            return this.preferredBits;
        }
    }

    /// <summary>Read-only description</summary>
    public string Description {
        get {
            return this.description;
        }
    }

    /// <summary> Textual representation of this object. </summary>
    public override string ToString() {
        // Trailing spaces and dots are removed from the description before the sizes are appended.
        // This throws if the description is null.
        string trimmed = this.description.TrimEnd(new char[] { ' ', '.' });
        return string.Concat(new object[]
        {
           trimmed, StringLookup.GetString(120111),
           this.minimumBits, StringLookup.GetString(18389),
           this.preferredBits, StringLookup.GetString(16496)
        });
    }
}
