using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary> SSH_MSG_KEX_DH_GEX_INIT packet carrying modulus, generator and an optional public value. </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEX_DH_GEX_INIT <br/>
/// byte[n]     modulus <br/>
/// string      generator <br/>
/// boolean     public value present <br/>
/// string      public value (only when present) <br/>
/// </para>
/// </remarks>
internal class KexDhGexInitSignedPacket : ChannelPacket {
    /// <summary> Modulus. </summary>
    private byte[] modulus;

    /// <summary> Generator. </summary>
    private byte[] generator;

    /// <summary> Public value. </summary>
    private byte[] publicValue;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The modulus uses the encoded-bytes form while the generator and public value use
        // length-prefixed blocks, so a reader must follow this same mix.
        buffer.WriteEncodedBytes(this.modulus);
        buffer.WriteBlock(this.generator);
        // A null public value is sent as a false flag with no block after it. Any non-null array,
        // even an empty one, is sent as true followed by its block.
        if (this.publicValue != null) {
            buffer.WriteBool(true);
            buffer.WriteBlock(this.publicValue);
        } else {
            buffer.WriteBool(false);
        }
    }

    /// <summary>
    /// A null publicValue is allowed and marks the value as absent on the wire.
    /// </summary>
    public KexDhGexInitSignedPacket(byte[] modulus, byte[] generator, byte[] publicValue) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_INIT) {
        this.modulus = modulus;
        this.generator = generator;
        this.publicValue = publicValue;
    }

    /// <summary> Read-only accessor for modulus. </summary>
    public byte[] Modulus {
        get {
            return this.modulus;
        }
    }

    /// <summary> Read-only accessor for generator. </summary>
    public byte[] Generator {
        get {
            return this.generator;
        }
    }

    /// <summary> Read-only accessor for public value. </summary>
    public byte[] PublicValue {
        get {
            return this.publicValue;
        }
    }
}
