using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// A tagging class for SSH_MSG_NEWKEYS packet.
/// </summary>
/// <remarks>
/// <para>
/// byte SSH_MSG_NEWKEYS (21)
/// </para>
/// </remarks>
internal class NewKeysPacket : ChannelPacket {
    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public NewKeysPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_NEWKEYS) {
    }

    /// <summary> Initializes a new instance of the object. </summary>
    public NewKeysPacket() : base(SshPacketType.SSH_MSG_NEWKEYS) {
    }
}
