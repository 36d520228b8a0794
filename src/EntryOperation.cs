/// <summary>
/// Wraps one RecordHeader2 as an attributes message, either given directly or read from a buffer
/// for a version, and writes it through the header's own WriteTo.
/// </summary>
internal class EntryOperation : Operation2
{
    private readonly RecordHeader2 header;
    public EntryOperation(RecordHeader2 header) : base(ProtocolMessage.Attrs)
    {
        this.header = header;
    }
    public EntryOperation(BinaryBuffer buffer, int version) : base(ProtocolMessage.Attrs)
    {
        header = new RecordHeader2(buffer, version);
    }
    public override void Write(BinaryBuffer buffer)
    {
        header.WriteTo(buffer);
    }
}
