/// <summary>
/// Base for record transforms that keeps a 12-byte nonce starting with the salt, plus a 13-byte
/// associated-data buffer.
/// </summary>
internal abstract class AeadRecordTransform : ICipher
{

    protected readonly byte[] iv;
    protected readonly byte[] additionalData;

    public AeadRecordTransform(byte[] salt)
    {
        iv = new byte[12];
        additionalData = new byte[13];
        salt.CopyTo(iv, 0);
    }
}
