using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary> Represents SSH_MSG_KEXDH_REPLY packet. </summary>
/// <remarks>
/// <para>
/// SSH_MSG_KEXDH_REPLY (31) <br/>
/// string server public host key and certificates (K_S) <br/>
/// string f - the server's exchange value <br/>
/// string signature of H <br/>
/// </para>
/// </remarks>
internal class KexDhReplyPacket2 : ChannelPacket {
    /// <summary> A host key. </summary>
    private byte[] hostKey;
    /// <summary> Value of f (the server's random number). </summary>
    private byte[] publicValue;
    /// <summary> A signature. </summary>
    private byte[] signature;

    /// <summary> Writes packet body to a given packet buffer. </summary>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The write order is host key, f, then signature, and it must match the read order in the
        // parsing constructor.
        buffer.WriteBlock(this.hostKey);
        buffer.WriteBlock(this.publicValue);
        buffer.WriteBlock(this.signature);
    }

    /// <summary> Parses packet contents. Packet buffer is at the beginning of the packet. </summary>
    /// <param name="buffer">Buffer of the packet.</param>
    public KexDhReplyPacket2(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEXDH_REPLY) {

        // A failure on any of the three reads aborts the whole parse, so a packet with only some
        // of its fields read is never produced.
        try {
            // parse hostkey, f, and signature
            this.hostKey = buffer.ReadBlock();
            this.publicValue = buffer.ReadBlock();
            this.signature = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of this object. </summary>
    /// <param name="publicHostKey">Server's public key. </param>
    /// <param name="f">Value of "f" (the server's random number). </param>
    /// <param name="signature">Packet signature. </param>
    public KexDhReplyPacket2(byte[] publicHostKey, byte[] f, byte[] signature) : base(SshPacketType.SSH_MSG_KEXDH_REPLY) {

        // The arrays are kept by reference and are not checked for null here; WritePayload later
        // passes them to WriteBlock exactly as stored.
        this.hostKey = publicHostKey ;
        this.publicValue = f ;
        this.signature = signature ;
    }

    /// <summary> Gets f value. </summary>
    public byte[] GetPublicValue() {
        return this.publicValue ;
    }

    /// <summary> Gets signature. </summary>
    public byte[] GetSignature() {
        return this.signature ;
    }

    /// <summary> Gets public key. </summary>
    public byte[] GetHostKey() {
        return this.hostKey ;
    }
}
