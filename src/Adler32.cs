/// <summary>
/// Adler-32 checksum of the zlib format: two 16-bit sums modulo 65521 packed into one value, the
/// running sum of bytes (starting at 1) in the low half and the sum of those sums in the high half.
/// </summary>
internal static class Adler32
{
	private const uint Modulus = 65521;

	/// <summary>
	/// At most this many bytes are summed before the reduction, so the sums cannot overflow 32 bits.
	/// </summary>
	private const int ChunkSize = 5552;

	/// <summary>
	/// Continues the checksum adler over count bytes of buffer; a new checksum starts from 1.
	/// </summary>
	public static uint Update(uint adler, byte[] buffer, int offset, int count)
	{
		uint low = adler & 0xFFFF;
		uint high = adler >> 16;
		while (count > 0)
		{
			int n = count < ChunkSize ? count : ChunkSize;
			count -= n;
			while (n-- > 0)
			{
				low += buffer[offset++];
				high += low;
			}
			low %= Modulus;
			high %= Modulus;
		}
		return (high << 16) | low;
	}
}
