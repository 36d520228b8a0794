/// <summary>
/// Fixed cipher sizes: BlockSize and TagSize are both 16, NonceSize 12, SmallBlockSize 8.
/// </summary>
internal static class CipherSizes
{
	public const int SmallBlockSize = 8;

	public const int NonceSize = 12;

	public const int BlockSize = 16;

	public const int TagSize = 16;
}
