/// <summary>
/// Holds the number of bits in one byte as a shared constant.
/// </summary>
class ByteConstants
{
	public const int BitsPerByte = 8;
}
