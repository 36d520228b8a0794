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
		// A chained output is written through a flat copy and copied back into its parts.
		Segment<byte> target = output.Flatten();
		ByteArrayUtilities.XorBlock(left.GetArray(), 0, right.GetArray(), 0, target.Array, target.Offset, left.Count);
		if (!output.IsContiguous)
			target.CopyTo(output);
		return output;
	}
}
