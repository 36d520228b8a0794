using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEXDH_INIT packet preceded by extra data.
/// </summary>
/// <remarks>
/// <para>
/// byte        SSH_MSG_KEXDH_INIT <br/>
/// string      extra data <br/>
/// ...         contents of the base packet
/// </para>
/// </remarks>
internal class KexDhInitExtendedPacket : KexDhPacketBase {
    /// <summary> Extra data. </summary>
    private byte[] extraData;

    /// <summary> Packet serialization. </summary>
    /// <param name="buffer">Buffer to write</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The extra data block comes first, then the base fields, and ReadPayload reads them in
        // that same order.
        buffer.WriteBlock(this.extraData);
        base.WritePayload(buffer);
    }

    /// <summary> Parses packet contents. </summary>
    /// <param name="buffer">Buffer to read</param>
    protected override void ReadPayload(BinaryBuffer buffer) {

        // Only the extra data read is wrapped here. Errors from the base read are left as the base
        // class raises them.
        try {
            this.extraData = buffer.ReadBlock();
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
        base.ReadPayload(buffer);
    }

    public KexDhInitExtendedPacket(BinaryBuffer buffer) : base(buffer, SshPacketType.SSH_MSG_KEXDH_INIT) {
    }

    /// <summary> Read-only accessor for extra data. </summary>
    public byte[] ExtraData {
        get {
            return this.extraData;
        }
    }
}
