/// <summary>
/// Holds FieldEntry records sent as a name message, built from a list, from one entry, or by
/// reading a buffer for a protocol version. On the wire it is a big-endian 32-bit count followed by
/// each entry in list order, so Write mirrors the buffer constructor.
/// </summary>
internal class EntryListOperation : Operation2
{
    private readonly System.Collections.Generic.List<FieldEntry> entries;
    public EntryListOperation(System.Collections.Generic.List<FieldEntry> entries) : base(ProtocolMessage.Name)
    {
        this.entries = entries;
    }
    public EntryListOperation(FieldEntry entry) : base(ProtocolMessage.Name)
    {
        entries = new System.Collections.Generic.List<FieldEntry>(1);
        entries.Add(entry);
    }
    public EntryListOperation(BinaryBuffer buffer, int version) : base(ProtocolMessage.Name)
    {
        // A count of zero or less skips the loop and leaves the list empty.
        int num = buffer.ReadInt32BigEndian();
        entries = new System.Collections.Generic.List<FieldEntry>();
        for (int i = 0; i < num; i++)
        {
            FieldEntry entry = new FieldEntry(buffer, version);
            entries.Add(entry);
        }
    }
    public override void Write(BinaryBuffer buffer)
    {
        buffer.WriteInt32BigEndian(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].WriteTo(buffer);
        }
    }
}
