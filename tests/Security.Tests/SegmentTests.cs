using System;
using Xunit;

public class SegmentTests
{
	[Fact]
	public void Slice_OfChainedSegment_ReadsAcrossPartsAndChecksBounds()
	{
		byte[] first = { 1, 2, 3, 4 };
		byte[] second = { 5, 6, 7 };
		// The first part covers first[1..3] = {2, 3, 4} and the second all of {5, 6, 7}, so the
		// chain holds 6 items.
		var chained = new Segment<byte>(new[] { new Segment<byte>(first, 1, 3), new Segment<byte>(second) });

		Assert.Equal(new byte[] { 2, 3, 4, 5, 6, 7 }, chained.ToArray());
		Assert.Equal(new byte[] { 4, 5, 6 }, chained.Slice(2, 3).ToArray());

		// Index 3 is second[0] and the 2 items fit in that part, so the slice is a plain view of
		// second.
		Segment<byte> inside = chained.Slice(3, 2);
		Assert.True(inside.IsContiguous);
		Assert.Same(second, inside.Array);
		Assert.Equal(0, inside.Offset);

		Assert.True(chained.Slice(chained.Count).IsEmpty);
		// Indexes 4 to 6 would end one past Count (6).
		Assert.Throws<ArgumentOutOfRangeException>(() => chained.Slice(4, 3));
		Assert.Throws<ArgumentOutOfRangeException>(() => chained.Slice(-1));
	}
}
