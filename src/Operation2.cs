/// <summary>
/// Base for protocol messages: each subclass fixes its message kind at construction and serializes
/// its own body in Write.
/// </summary>
internal abstract class Operation2
{
    private readonly ProtocolMessage kind;
    public ProtocolMessage Kind
    {
        get
        {
            return this.kind;
        }
    }
    public Operation2(ProtocolMessage kind)
    {
        this.kind = kind;
    }
    public abstract void Write(BinaryBuffer buffer);
}
