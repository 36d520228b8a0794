/*
 * Carries an ignore message (type 2) whose data block is either supplied for sending or read from
 * a received buffer; Empty is a shared instance with no data.
 */
using System.Text;
using Rebex.Net;

internal class IgnoreMessage : SerializableBase
{
    public static readonly IgnoreMessage Empty = new IgnoreMessage(new byte[0]);

    private byte[] data;

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 2);
        // A null payload is written as a bare zero count instead of going through WriteBytes.
        if (data != null)
            WriteBytes(stream, data, false);
        else
            WriteUInt32(stream, 0u);
    }

    public IgnoreMessage(byte[] data)
    {
        this.data = data;
    }

    public IgnoreMessage(byte[] buffer, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(buffer, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 2)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        data = reader.ReadSmallBytes();
    }
}
