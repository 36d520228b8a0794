/// <summary>
/// A status message pairing a ServerStatus tag with text; Write emits the tag as a big-endian
/// 32-bit integer, then the text, then a trailing 32-bit zero.
/// </summary>
internal class TaggedStringOperation : Operation2
{
    private readonly ServerStatus tag;
    private readonly string text;
    public TaggedStringOperation(ServerStatus tag, string text) : base(ProtocolMessage.Status)
    {
        this.tag = tag;
        this.text = text;
    }
    public ServerStatus Tag
    {
        get
        {
            return this.tag;
        }
    }
    public string Text
    {
        get
        {
            return this.text;
        }
    }
    public override void Write(BinaryBuffer buffer)
    {
        buffer.WriteInt32BigEndian((int)tag);
        buffer.WriteString(text);
        buffer.WriteInt32BigEndian(0);
    }
}
