/*
 * Represents a new-keys message (type 21), which has no fields: writing emits only the type byte,
 * and parsing only checks it.
 */
using System.Text;
using Rebex.Net;

internal class NewKeysMessage : SerializableBase
{
    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 21);
    }

    public NewKeysMessage()
    {
    }

    public NewKeysMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 21)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));
    }
}
