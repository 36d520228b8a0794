using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// Packet carrying the requested sizes of the modulus for DH GEX kex method.
/// </summary>
/// <remarks>
/// <para>
/// uint32      min, minimal size of modulus in bits (not written in the old form) <br/>
/// uint32      n, preferred size of modulus in bits <br/>
/// uint32      max, maximal size of modulus in bits (not written in the old form) <br/>
/// </para>
/// </remarks>
internal class KexDhGexSizesPacket : ChannelPacket {
    /// <summary> Minimal length of modulus. </summary>
    private readonly int minSize;

    /// <summary> Preferred length of modulus. </summary>
    private readonly int preferredSize;

    /// <summary> Maximal length of modulus. </summary>
    private readonly int maxSize;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {

        // The old form, tagged with the SSH_MSG_KEXDH_INIT type, carries only the preferred size,
        // so min and max are left off the wire.
        if (base.PacketType != SshPacketType.SSH_MSG_KEXDH_INIT) {
            buffer.WriteInt32BigEndian(this.minSize);
        }
        buffer.WriteInt32BigEndian(this.preferredSize);
        if (base.PacketType != SshPacketType.SSH_MSG_KEXDH_INIT) {
            buffer.WriteInt32BigEndian(this.maxSize);
        }
    }

    /// <summary> Initializes a new instance of this object. </summary>
    /// <param name="preferred">Preferred size of modulus in bits. </param>
    public KexDhGexSizesPacket(int preferred) : base(SshPacketType.SSH_MSG_KEXDH_INIT) {

        this.preferredSize = preferred;
        // Bounds are derived from the preferred size. For example, preferred 1024 gives min 512
        // and max 2048, while preferred 4096 gives min 512 and max 4096.
        this.minSize = Math.Min(512, this.preferredSize);
        this.maxSize = Math.Max(2048, this.preferredSize);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    /// <param name="type"> Type of this packet</param>
    public KexDhGexSizesPacket(BinaryBuffer buffer, SshPacketType type) : base(type) {

        try {

            // The packet type chooses the layout. Three uint32 values are read for the new form
            // and one for the old form.
            if (base.PacketType != SshPacketType.SSH_MSG_KEXDH_INIT) {
                this.minSize = buffer.ReadInt32BigEndian();
                this.preferredSize = buffer.ReadInt32BigEndian();
                this.maxSize = buffer.ReadInt32BigEndian();
            } else {
                this.preferredSize = buffer.ReadInt32BigEndian();
                // The old form has no min or max on the wire, so they are derived the same way as
                // in the preferred-size constructor, which keeps the accessors consistent for both
                // forms.
                this.minSize = Math.Min(512, this.preferredSize);
                this.maxSize = Math.Max(2048, this.preferredSize);
            }
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary><b>true</b> if this packet is old version</summary>
    public bool IsKexDhInit {
        get {
            return base.PacketType == SshPacketType.SSH_MSG_KEXDH_INIT;
        }
    }

    /// <summary>Read-only minimal size of modulus in bits </summary>
    public int MinSize {
        get {
            return this.minSize;
        }
    }

    /// <summary>Read-only maximal size of modulus in bits</summary>
    public int MaxSize {
        get {
            return this.maxSize;
        }
    }

    /// <summary>Read-only preferred size of modulus in bits</summary>
    public int PreferredSize {
        get {
            return this.preferredSize;
        }
    }
}
