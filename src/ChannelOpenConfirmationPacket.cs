/*
 * Reads and writes a channel-open confirmation made of four big-endian 32-bit fields: recipient
 * channel, sender channel, initial window size and maximum packet size. One constructor parses
 * them from a received buffer and the other builds an outgoing reply. WritePayload emits the
 * fields in the same order the parser reads them.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelOpenConfirmationPacket : ChannelPacket
{
    private int recipientChannel;
    private int senderChannel;
    private uint initialWindowSize;
    private uint maxPacketSize;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteInt32BigEndian(this.recipientChannel);
        buffer.WriteInt32BigEndian(this.senderChannel);
        buffer.WriteUInt32BigEndian(this.initialWindowSize);
        buffer.WriteUInt32BigEndian(this.maxPacketSize);
    }

    /// <summary>
    /// Any read failure, such as a buffer that ends early, is rewrapped as a ProtocolException with
    /// a protocol-error reason and the original exception as its inner exception.
    /// </summary>
    public ChannelOpenConfirmationPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION)
    {
        try
        {
            this.recipientChannel = packet.ReadInt32BigEndian();
            this.senderChannel = packet.ReadInt32BigEndian();
            this.initialWindowSize = packet.ReadUInt32BigEndian();
            this.maxPacketSize = packet.ReadUInt32BigEndian();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public ChannelOpenConfirmationPacket(int clientChannel, int serverChannel, uint initialWindowSize) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION)
    {
        this.recipientChannel = clientChannel;
        this.senderChannel = serverChannel;
        this.initialWindowSize = initialWindowSize;
        // The maximum packet size is fixed at 65536 bytes for every confirmation built here.
        this.maxPacketSize = 0x10000;
    }

    public int RecipientChannel
    {
        get
        {
            return this.recipientChannel;
        }
    }

    public int SenderChannel
    {
        get
        {
            return this.senderChannel;
        }
    }

    public uint InitialWindowSize
    {
        get
        {
            return this.initialWindowSize;
        }
    }

    public uint MaxPacketSize
    {
        get
        {
            return this.maxPacketSize;
        }
    }
}
