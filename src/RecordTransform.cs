/// <summary>
/// Base that keeps a shared key plus a 12-byte nonce buffer and a 13-byte scratch buffer for
/// subclasses.
/// </summary>
internal abstract class RecordTransform : ICipher
{

    protected readonly byte[] key;
    protected readonly byte[] nonce;
    protected readonly byte[] scratch;

    public RecordTransform(byte[] key)
    {
        this.key = key;
        nonce = new byte[12];
        scratch = new byte[13];
    }
}
