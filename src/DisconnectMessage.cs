/*
 * Builds or parses a disconnect message (type 1) carrying a numeric reason, a description and a
 * language tag. The sending constructor pairs with WriteTo, and the buffer constructor reads the
 * same fields in the same order.
 */
using System.Text;
using Rebex.Net;

internal class DisconnectMessage : SerializableBase
{
    private uint reasonCode;
    private string description;
    private string language;

    public SshDisconnectReason ReasonCode
    {
        get
        {
            // Codes outside 1 to 15 map to Unknown, so a peer's unexpected value never becomes an
            // undefined enum value; for example 16 gives Unknown, while 2 gives the member
            // numbered 2.
            if (reasonCode < 1 || reasonCode > 15)
                return SshDisconnectReason.Unknown;

            return (SshDisconnectReason)(int)reasonCode;
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
    }

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 1);
        WriteUInt32(stream, reasonCode);
        WriteString(stream, description);
        WriteString(stream, language);
    }

    public DisconnectMessage(uint reasonCode, string description)
    {
        this.reasonCode = reasonCode;
        // Trailing periods are removed, so "Closing." is sent as "Closing". The language tag is
        // always empty on outgoing messages.
        this.description = description.TrimEnd('.');
        language = "";
    }

    public DisconnectMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 1)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        reasonCode = reader.ReadUInt32();
        description = reader.ReadString();
        language = reader.ReadString();
    }
}
