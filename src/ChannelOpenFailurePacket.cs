/*
 * Holds a channel-open failure: a recipient channel, a numeric reason and a description. Parsing
 * and writing share one layout in which a second string follows the description. That string is
 * written empty, and when parsing it is read and dropped. ToString turns the reason and
 * description into readable text.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelOpenFailurePacket : ChannelPacket
{
    private int recipientChannel;
    private ChannelOpenFailureReason reason;
    private string description;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteInt32BigEndian(this.recipientChannel);
        buffer.WriteInt32BigEndian((int) this.reason);
        buffer.WriteString(this.description);
        // The trailing string is always empty on output, so a parse-then-write round trip does not
        // keep whatever the peer sent there.
        buffer.WriteString("");
    }

    public ChannelOpenFailurePacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE)
    {
        try
        {
            this.recipientChannel = packet.ReadInt32BigEndian();
            // The raw 32-bit value is cast without a range check, so values outside the named
            // reasons reach the default branch of ToString.
            this.reason = (ChannelOpenFailureReason) packet.ReadInt32BigEndian();
            this.description = packet.ReadBlockString();
            packet.ReadBlockString();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public ChannelOpenFailurePacket(int clientChannel, ChannelOpenFailureReason reason, string message) : base(SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE)
    {
        this.recipientChannel = clientChannel;
        this.reason = reason;
        this.description = message;
    }

    public int RecipientChannel
    {
        get
        {
            return this.recipientChannel;
        }
    }

    public ChannelOpenFailureReason Reason
    {
        get
        {
            return this.reason;
        }
    }

    public string Description
    {
        get
        {
            return this.description;
        }
    }

    public override string ToString()
    {
        string str = StringLookup.GetString(119982);
        switch (this.reason)
        {
            case ChannelOpenFailureReason.AdministrativelyProhibited:
                str = str + StringLookup.GetString(120150);
                break;

            case ChannelOpenFailureReason.ConnectFailed:
                str = str + StringLookup.GetString(120184);
                break;

            case ChannelOpenFailureReason.UnknownChannelType:
                str = str + StringLookup.GetString(120083);
                break;

            case ChannelOpenFailureReason.ResourceShortage:
                str = str + StringLookup.GetString(120167);
                break;

            // An unnamed reason, for example a value of 99, shows its enum text, which for an
            // undefined value is the number itself.
            default:
                str = str + StringLookup.GetString(120124) + this.reason + StringLookup.GetString(18389);
                break;
        }
        // The description is appended only when it is shorter than 64 characters, so longer texts
        // are left out. It must not be null here, or Length throws.
        if (this.description.Length < 0x40)
        {
            str = str + StringLookup.GetString(28892) + this.description;
            // Stops the terminator from being doubled when the description already ends with it.
            if (!str.EndsWith(StringLookup.GetString(18389)))
            {
                str = str + StringLookup.GetString(18389);
            }
        }
        return str;
    }
}
