/*
 * Checks that Segment<byte> joins array views into one sequence, slices across and within its
 * parts with bounds checks, and that SegmentXor writes results back into sliced or chained
 * outputs.
 */
using System;
using Xunit;

public class SegmentTests
{
	[Fact]
	public void Slice_OfChainedSegment_ReadsAcrossPartsAndChecksBounds()
	{
		byte[] first = { 1, 2, 3, 4 };
		byte[] second = { 5, 6, 7 };
		// Six elements: first from offset 1 gives 2, 3, 4, then all of second.
		var chained = new Segment<byte>(new[] { new Segment<byte>(first, 1, 3), new Segment<byte>(second) });

		Assert.Equal(new byte[] { 2, 3, 4, 5, 6, 7 }, chained.ToArray());
		Assert.Equal(new byte[] { 4, 5, 6 }, chained.Slice(2, 3).ToArray());

		// Positions 3 and 4 fall wholly in second, so the slice is a plain view of that array.
		Segment<byte> inside = chained.Slice(3, 2);
		Assert.True(inside.IsContiguous);
		Assert.Same(second, inside.Array);
		Assert.Equal(0, inside.Offset);

		Assert.True(chained.Slice(chained.Count).IsEmpty);
		// Offset 4 plus count 3 runs past the count of 6.
		Assert.Throws<ArgumentOutOfRangeException>(() => chained.Slice(4, 3));
		Assert.Throws<ArgumentOutOfRangeException>(() => chained.Slice(-1));
	}

	[Fact]
	public void Xor_IntoSlicedOrChainedOutput_WritesThroughToItsArrays()
	{
		byte[] left = { 9, 1, 2, 3 };
		byte[] right = { 8, 8, 4, 4, 4 };
		byte[] output = { 7, 0, 0, 0, 7 };
		// 1^4, 2^4, 3^4 give 5, 6, 7 in output[1..3].
		SegmentXor.Xor(new Segment<byte>(left, 1), new Segment<byte>(right, 2), new Segment<byte>(output, 1, 3));
		Assert.Equal(new byte[] { 7, 5, 6, 7, 7 }, output);

		byte[] first = { 7, 0 };
		byte[] second = { 0, 0, 7 };
		var chained = new Segment<byte>(new[] { new Segment<byte>(first, 1), new Segment<byte>(second, 0, 2) });
		// The same 5, 6, 7 split as 5 into first[1], then 6, 7 into second.
		SegmentXor.Xor(new Segment<byte>(left, 1), new Segment<byte>(right, 2), chained);
		Assert.Equal(new byte[] { 7, 5 }, first);
		Assert.Equal(new byte[] { 6, 7, 7 }, second);
	}
}
