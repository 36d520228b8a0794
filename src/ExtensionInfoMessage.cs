/*
 * Parses and writes an extension-info message (type 7): a count followed by name and value pairs,
 * kept in a dictionary whose keys ignore case. GetExtensionString looks up one fixed extension
 * name and decodes its value as ASCII, returning null when the peer did not send it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Net;

internal class ExtensionInfoMessage : SerializableBase
{
    private Dictionary<string, byte[]> extensions = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    public string GetExtensionString()
    {
        byte[] value;
        if (!extensions.TryGetValue(StringLookup.GetString(22191), out value))
            return null;

        return TextEncodings.AsciiEncoding.GetString(value);
    }

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 7);
        WriteUInt32(stream, (uint)extensions.Count);
        foreach (KeyValuePair<string, byte[]> extension in extensions)
        {
            WriteString(stream, extension.Key);
            WriteBytes(stream, extension.Value, false);
        }
    }

    public ExtensionInfoMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 7)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        int count = reader.ReadInt32();
        // A repeated name overwrites the earlier value rather than failing, and a count of zero or
        // less leaves the dictionary empty.
        while (count-- > 0)
        {
            string name = reader.ReadString();
            byte[] value = reader.ReadSmallBytes();
            extensions[name] = value;
        }
    }
}
