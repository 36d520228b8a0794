/*
 * Joins, grows, clears and sums Segment values. Concat returns one input unchanged when the other
 * is empty and otherwise builds a chained segment of both parts. ToSegment and the ConcatAll and
 * ConcatWith variants build one chained segment from all their parts. ResizeCopy and ResizeShared
 * append count default elements: ResizeCopy through AppendCopy, and ResizeShared through Concat,
 * which keeps the original segment as a part.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class SegmentExtensions
{
	public static Segment<T> ConcatAll<T>(this Segment<T> first, params Segment<T>[] others)
	{
		if (others == null)
			throw new ArgumentNullException(StringLookup.GetString(128808));
		// The first segment is placed ahead of the others.
		return ToSegment<T>(SequenceExtensions.Prepend<Segment<T>>(others, first));
	}

	public static Segment<T> Concat<T>(this Segment<T> first, Segment<T> second)
	{
		if (first.IsEmpty && second.IsEmpty)
			return Segment<T>.Empty;

		if (first.IsEmpty)
			return second;

		if (second.IsEmpty)
			return first;

		return new Segment<T>(new Segment<T>[2]
		{
			first,
			second
		});
	}

	public static Segment<T> ToSegment<T>(this IEnumerable<Segment<T>> segments)
	{
		if (segments == null)
			throw new ArgumentNullException(StringLookup.GetString(128808));
		return new Segment<T>(Enumerable.ToArray<Segment<T>>(segments));
	}

	public static Segment<T> ConcatWith<T>(this Segment<T> first, IEnumerable<Segment<T>> others)
	{
		if (others == null)
			throw new ArgumentNullException(StringLookup.GetString(128808));
		
		return ToSegment<T>(SequenceExtensions.Prepend<Segment<T>>(others, first));
	}

	/// <summary>
	/// Zeroes the segment in place through its indexer and returns that same segment.
	/// </summary>
	public static Segment<byte> ClearBytes(this Segment<byte> segment)
	{
		for (int index = 0; index < segment.Count; ++index)
			segment[index] = (byte)0;
		
		return segment;
	}

	public static Segment<T> ResizeCopy<T>(this Segment<T> segment, int count)
	{
		if (count < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(128989));
		
		// A zero count returns the input itself and allocates nothing.
		if (count == 0)
			return segment;
		
		T[] ar = new T[count];
		return segment.AppendCopy((Segment<T>)ar);
	}

	public static Segment<T> ResizeShared<T>(this Segment<T> segment, int count)
	{
		if (count < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(128989));
		
		if (count == 0)
			return segment;
		
		T[] ar = new T[count];
		return Concat(segment, (Segment<T>)ar);
	}

	public static int SumInt32(this Segment<int> segment)
	{
		if (segment.IsEmpty)
			return 0;

		int num1 = 0;
		int length = segment.Count;
		
		for (int index = 0; index < length; ++index)
			num1 = checked(num1 + segment[index]);
		
		return num1;
	}

	public static long SumInt64(this Segment<long> segment)
	{
		if (segment.IsEmpty)
			return 0L;

		long num1 = 0L;
		int length = segment.Count;
		
		for (int index = 0; index < length; ++index)
			num1 = checked(num1 + segment[index]);
		
		return num1;
	}
}
