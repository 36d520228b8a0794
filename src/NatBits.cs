/// <summary>
/// Bit helpers for the natural-number (unsigned word array) arithmetic.
/// </summary>
internal static class NatBits
{
	/// <summary>
	/// Returns the index of the highest set bit of the word, 0 for the lowest bit and 31 for the
	/// highest; -1 when the word is zero.
	/// </summary>
	public static int HighestSetBitIndex(uint value)
	{
		int index = -1;
		while (value != 0)
		{
			value >>= 1;
			index++;
		}
		return index;
	}
}
