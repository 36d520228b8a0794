/*
 * Parses a received debug message (type 4). It checks the type byte, then reads a display flag,
 * the message text and a language tag; only the text is exposed.
 */
using System.Text;
using Rebex.Net;

internal class DebugMessage : SerializableBase
{
    private bool alwaysDisplay;
    private string message;
    private string language;

    public string Message
    {
        get
        {
            return message;
        }
    }

    public DebugMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        // Any other leading byte means the buffer holds a different message, so it is rejected as
        // a protocol error that reports the byte found.
        if (type != 4)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        alwaysDisplay = reader.ReadBool();
        message = reader.ReadString();
        language = reader.ReadString();
    }
}
