/*
 * Represents a channel-open request: channel type, sender channel, initial window size and maximum
 * packet size. The parsing constructor reads these in order, and for one specific channel type it
 * also reads a host string and a port. The building constructor sets the type, channel and window,
 * with a fixed maximum packet size of 65536. WritePayload emits only the four common fields.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelOpenPacket : ChannelPacket
{
    private string channelType;
    private int senderChannel;
    private uint initialWindowSize;
    private uint maxPacketSize;
    private string host;
    private int port;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.channelType);
        buffer.WriteInt32BigEndian(this.senderChannel);
        buffer.WriteUInt32BigEndian(this.initialWindowSize);
        buffer.WriteUInt32BigEndian(this.maxPacketSize);
    }

    public ChannelOpenPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN)
    {
        try
        {
            this.channelType = packet.ReadBlockString();
            this.senderChannel = packet.ReadInt32BigEndian();
            this.initialWindowSize = packet.ReadUInt32BigEndian();
            this.maxPacketSize = packet.ReadUInt32BigEndian();
            // Host and Port stay null and 0 unless the type matches this looked-up value, since
            // only that type carries the extra fields.
            if (this.channelType == StringLookup.GetString(21212))
            {
                this.host = packet.ReadBlockString();
                this.port = packet.ReadInt32BigEndian();
            }
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public ChannelOpenPacket(string channelType, int clientChannel, uint initialWindowSize) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN)
    {
        this.channelType = channelType;
        this.senderChannel = clientChannel;
        this.initialWindowSize = initialWindowSize;
        // This is 65536 bytes, the same fixed maximum used for confirmations.
        this.maxPacketSize = 0x10000;
    }

    /// <summary>
    /// Filled only by parsing; a packet built from parameters leaves it null.
    /// </summary>
    public string Host
    {
        get
        {
            return this.host;
        }
    }

    public int Port
    {
        get
        {
            return this.port;
        }
    }

    public string ChannelType
    {
        get
        {
            return this.channelType;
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
