/*
 * Models a channel request: a request type, a want-reply flag and, depending on the type, a string
 * argument, an integer value or a terminal size. Parsing chooses which extra fields to read by
 * comparing the type with looked-up names. WriteBody writes the type and flag, then whichever of
 * the argument and integer value is set.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelRequestPacket : ChannelMessageBase
{
    private string requestType;
    private bool wantReply;
    private int? intValue;
    private string argument;
    private int columns;
    private int rows;

    /// <summary>
    /// Columns and rows are never written; only parsing fills them. Each building constructor sets
    /// just one of argument and intValue, so only one extra field follows the flag.
    /// </summary>
    public override void WriteBody(BinaryBuffer buffer)
    {
        buffer.WriteString(this.requestType);
        buffer.WriteBool(this.wantReply);
        if (this.argument != null)
        {
            buffer.WriteString(this.argument);
        }
        if (this.intValue.HasValue)
        {
            buffer.WriteInt32BigEndian(this.intValue.Value);
        }
    }

    public ChannelRequestPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
    {
        try
        {
            this.requestType = packet.ReadBlockString();
            this.wantReply = packet.ReadBool();
            string requestType = this.requestType;
            // A null type, the first looked-up type and any type not listed below read nothing
            // past the flag, so any trailing bytes stay unread.
            if ((requestType != null) && (requestType != StringLookup.GetString(24306)))
            {
                if ((requestType == StringLookup.GetString(24211)) || (requestType == StringLookup.GetString(24242)))
                {
                    this.argument = packet.ReadBlockString();
                }
                else if (requestType == StringLookup.GetString(24148))
                {
                    this.argument = packet.ReadBlockString();
                    this.columns = packet.ReadInt32BigEndian();
                    this.rows = packet.ReadInt32BigEndian();
                }
                else if (requestType == StringLookup.GetString(24127))
                {
                    this.columns = packet.ReadInt32BigEndian();
                    this.rows = packet.ReadInt32BigEndian();
                    // The two 32-bit values after columns and rows are read only to move past
                    // them, and are discarded.
                    packet.ReadInt32BigEndian();
                    packet.ReadInt32BigEndian();
                }
            }
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public ChannelRequestPacket(string requestName, string value) : base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
    {
        this.requestType = requestName;
        this.argument = value;
        // A string-valued request asks for a reply, while the integer constructor below sets
        // want-reply to false.
        this.wantReply = true;
    }

    public ChannelRequestPacket(string requestName, int value) : base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
    {
        this.requestType = requestName;
        this.wantReply = false;
        this.intValue = new int?(value);
    }

    public string RequestType
    {
        get
        {
            return this.requestType;
        }
    }

    public string Argument
    {
        get
        {
            return this.argument;
        }
    }

    public bool WantReply
    {
        get
        {
            return this.wantReply;
        }
    }

    public int Columns
    {
        get
        {
            return this.columns;
        }
    }

    public int Rows
    {
        get
        {
            return this.rows;
        }
    }
}
