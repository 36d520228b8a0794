/*
 * Carries a service-request message (type 5) holding one service name, either given for sending or
 * read from a received buffer after the type byte is checked.
 */
using System.Text;
using Rebex.Net;

internal class ServiceRequestMessage : SerializableBase
{
    private string serviceName;

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 5);
        WriteString(stream, serviceName);
    }

    public ServiceRequestMessage(string serviceName)
    {
        this.serviceName = serviceName;
    }

    public ServiceRequestMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        // A mismatched type byte is a protocol error that reports the byte actually found.
        if (type != 5)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        serviceName = reader.ReadString();
    }
}
