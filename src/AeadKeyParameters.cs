/// <summary>
/// Carries a tag size and a block size to the cipher factories. The constructor stores its first
/// argument as TagSize and its second as BlockSize, and only TagSize can be changed later.
/// </summary>
internal class AeadKeyParameters
{
    private KeyBytes keyLength;
    private ByteCount ivLength;
    public AeadKeyParameters(ByteCount ivLength, KeyBytes keyLength)
    {
        TagSize = ivLength;
        BlockSize = keyLength;
    }
    public KeyBytes BlockSize
    {
        get
        {
            return keyLength;
        }
        private set
        {
            keyLength = value;
        }
    }
    public ByteCount TagSize
    {
        get
        {
            return ivLength;
        }
        set
        {
            ivLength = value;
        }
    }
}
