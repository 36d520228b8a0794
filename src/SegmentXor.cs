using System;

class SegmentXor
{
	/// <summary>
	/// Requires all three segments to have the same length. When all three are empty, output is
	/// returned unchanged.
	/// </summary>
	public static Segment<byte> Xor(Segment<byte> left, Segment<byte> right, Segment<byte> output)
	{
		if (left.IsEmpty && right.IsEmpty && output.IsEmpty)
			return output;

		if (left.Count != right.Count || left.Count != output.Count)
			throw new ArgumentException(StringLookup.GetString(127024));

		// Combines the left and right bytes into output over the shared length.
		ByteArrayUtilities.XorBlock(left.GetArray(), 0, right.GetArray(), 0, output.GetArray(), 0, left.Count);
		return output;
	}
}
