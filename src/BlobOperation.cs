/// <summary>
/// Serializes a name and a byte payload as an extended-reply message, writing the name string and
/// then the data through WriteBytes.
/// </summary>
internal class BlobOperation : Operation2
{
    private readonly string name;
    private readonly byte[] data;
    public BlobOperation(string name, byte[] data) : base(ProtocolMessage.ExtendedReply)
    {
        this.name = name;
        this.data = data;
    }
    public override void Write(BinaryBuffer buffer)
    {
        buffer.WriteString(name);
        buffer.WriteBytes(data);
    }
}
