/*
 * Carries an unimplemented-message reply (type 3) naming the sequence number of the packet it
 * answers, either supplied for sending or read after the type byte is checked.
 */
using System.Text;
using Rebex.Net;

internal class UnimplementedMessage : SerializableBase
{
    private int sequenceNumber;

    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 3);
        // Written as four bytes and read back with ReadInt32.
        WriteUInt32(stream, (uint)sequenceNumber);
    }

    public UnimplementedMessage(int sequenceNumber)
    {
        this.sequenceNumber = sequenceNumber;
    }

    public UnimplementedMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 3)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        // Because the field is read as signed, a sequence number above 2147483647 comes back
        // negative.
        sequenceNumber = reader.ReadInt32();
    }
}
