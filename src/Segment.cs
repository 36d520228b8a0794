using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A view of a run of elements. A simple segment covers Count elements of one array starting at
/// Offset. A chained segment is made of other segments (its Segments, in order) and reads as their
/// elements one after another; it holds no array of its own. A default segment has no array and no
/// elements.
/// </summary>
internal struct Segment<T> : IEquatable<Segment<T>>, IEnumerable<T>
{
	/// <summary>
	/// A segment over an array of no elements. Unlike a default segment it is not IsNull.
	/// </summary>
	public static readonly Segment<T> Empty = new Segment<T>(new T[0]);

	private readonly T[] array;
	private readonly int offset;
	private readonly int count;
	private readonly Segment<T>[] segments;

	public Segment(T[] array)
	{
		if (array == null)
		{
			throw new ArgumentNullException("array");
		}
		this.array = array;
		this.offset = 0;
		this.count = array.Length;
		this.segments = null;
	}

	public Segment(T[] array, int offset)
	{
		if (array == null)
		{
			throw new ArgumentNullException("array");
		}
		if (offset < 0 || offset > array.Length)
		{
			throw new ArgumentOutOfRangeException("offset");
		}
		this.array = array;
		this.offset = offset;
		this.count = array.Length - offset;
		this.segments = null;
	}

	public Segment(T[] array, int offset, int count)
	{
		if (array == null)
		{
			throw new ArgumentNullException("array");
		}
		if (offset < 0 || offset > array.Length)
		{
			throw new ArgumentOutOfRangeException("offset");
		}
		if (count < 0 || count > array.Length - offset)
		{
			throw new ArgumentOutOfRangeException("count");
		}
		this.array = array;
		this.offset = offset;
		this.count = count;
		this.segments = null;
	}

	/// <summary>
	/// Chains the segments in the given order. The elements are not copied; the new segment reads
	/// and writes through to the arrays of its parts.
	/// </summary>
	public Segment(Segment<T>[] segments)
	{
		if (segments == null)
		{
			throw new ArgumentNullException("segments");
		}
		int total = 0;
		foreach (Segment<T> segment in segments)
		{
			total = checked(total + segment.count);
		}
		this.array = null;
		this.offset = 0;
		this.count = total;
		this.segments = segments;
	}

	/// <summary>
	/// The array a simple segment covers; null for a default or chained segment.
	/// </summary>
	public T[] Array
	{
		get { return this.array; }
	}

	/// <summary>
	/// Index in Array of the first element.
	/// </summary>
	public int Offset
	{
		get { return this.offset; }
	}

	public int Count
	{
		get { return this.count; }
	}

	/// <summary>
	/// True for a segment with no elements, including a default one.
	/// </summary>
	public bool IsEmpty
	{
		get { return this.count == 0; }
	}

	/// <summary>
	/// True only for a default segment, which has neither an array nor parts.
	/// </summary>
	public bool IsNull
	{
		get { return this.array == null && this.segments == null; }
	}

	/// <summary>
	/// False for a chained segment, whose elements may lie in several arrays.
	/// </summary>
	public bool IsContiguous
	{
		get { return this.segments == null; }
	}

	/// <summary>
	/// The parts of a chained segment, in order; each may itself be chained. Empty for a simple
	/// segment.
	/// </summary>
	public IEnumerable<Segment<T>> Segments
	{
		get { return this.segments ?? new Segment<T>[0]; }
	}

	public T this[int index]
	{
		get
		{
			if (index < 0 || index >= this.count)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (this.segments == null)
			{
				return this.array[this.offset + index];
			}
			foreach (Segment<T> segment in this.segments)
			{
				if (index < segment.count)
				{
					return segment[index];
				}
				index -= segment.count;
			}
			throw new ArgumentOutOfRangeException("index");
		}
		set
		{
			if (index < 0 || index >= this.count)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			if (this.segments == null)
			{
				this.array[this.offset + index] = value;
				return;
			}
			foreach (Segment<T> segment in this.segments)
			{
				if (index < segment.count)
				{
					Segment<T> part = segment;
					part[index] = value;
					return;
				}
				index -= segment.count;
			}
			throw new ArgumentOutOfRangeException("index");
		}
	}

	/// <summary>
	/// The elements from start to the end. Slice(Count) gives an empty segment.
	/// </summary>
	public Segment<T> Slice(int start)
	{
		if (start < 0 || start > this.count)
		{
			throw new ArgumentOutOfRangeException("start");
		}
		return this.Slice(start, this.count - start);
	}

	/// <summary>
	/// The count elements from start, sharing this segment's arrays. A slice of a chained segment
	/// that falls within one part is a simple segment; one that spans parts is chained over the
	/// pieces it covers.
	/// </summary>
	public Segment<T> Slice(int start, int count)
	{
		if (start < 0 || start > this.count)
		{
			throw new ArgumentOutOfRangeException("start");
		}
		if (count < 0 || count > this.count - start)
		{
			throw new ArgumentOutOfRangeException("count");
		}
		if (this.segments == null)
		{
			if (this.array == null)
			{
				return this;
			}
			return new Segment<T>(this.array, this.offset + start, count);
		}
		List<Segment<T>> pieces = new List<Segment<T>>();
		foreach (Segment<T> segment in this.segments)
		{
			if (count == 0)
			{
				break;
			}
			if (start >= segment.count)
			{
				start -= segment.count;
				continue;
			}
			int take = Math.Min(count, segment.count - start);
			pieces.Add(segment.Slice(start, take));
			start = 0;
			count -= take;
		}
		if (pieces.Count == 1)
		{
			return pieces[0];
		}
		return new Segment<T>(pieces.ToArray());
	}

	/// <summary>
	/// Copies the elements to the start of destination, which must hold at least Count elements.
	/// </summary>
	public void CopyTo(Segment<T> destination)
	{
		if (destination.count < this.count)
		{
			throw new ArgumentException(null, "destination");
		}
		if (this.segments == null)
		{
			if (this.count == 0)
			{
				return;
			}
			if (destination.segments == null)
			{
				System.Array.Copy(this.array, this.offset, destination.array, destination.offset, this.count);
				return;
			}
			for (int i = 0; i < this.count; i++)
			{
				destination[i] = this.array[this.offset + i];
			}
			return;
		}
		int position = 0;
		foreach (Segment<T> segment in this.segments)
		{
			segment.CopyTo(destination.Slice(position));
			position += segment.count;
		}
	}

	/// <summary>
	/// Copies the elements into a new array.
	/// </summary>
	public T[] ToArray()
	{
		T[] result = new T[this.count];
		this.CopyTo(new Segment<T>(result));
		return result;
	}

	/// <summary>
	/// Returns Array itself when this segment covers the whole of it, otherwise a copy of the
	/// elements as ToArray does.
	/// </summary>
	public T[] GetArray()
	{
		if (this.segments == null && this.array != null && this.offset == 0 && this.count == this.array.Length)
		{
			return this.array;
		}
		return this.ToArray();
	}

	/// <summary>
	/// The same elements in one array: a simple segment is returned as it is, a chained one is
	/// copied into a new array.
	/// </summary>
	public Segment<T> Flatten()
	{
		if (this.segments == null)
		{
			return this;
		}
		return new Segment<T>(this.ToArray());
	}

	/// <summary>
	/// A simple segment over a new copy of the elements.
	/// </summary>
	public Segment<T> Copy()
	{
		return new Segment<T>(this.ToArray());
	}

	/// <summary>
	/// A simple segment over a new array holding this segment's elements followed by other's.
	/// </summary>
	public Segment<T> AppendCopy(Segment<T> other)
	{
		T[] result = new T[checked(this.count + other.count)];
		this.CopyTo(new Segment<T>(result));
		other.CopyTo(new Segment<T>(result, this.count));
		return new Segment<T>(result);
	}

	public IEnumerator<T> GetEnumerator()
	{
		for (int i = 0; i < this.count; i++)
		{
			yield return this[i];
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator();
	}

	/// <summary>
	/// Two segments are equal when they are views of the same arrays (compared by reference, not by
	/// content) at the same offset and count.
	/// </summary>
	public bool Equals(Segment<T> other)
	{
		return object.ReferenceEquals(this.array, other.array) && this.offset == other.offset && this.count == other.count && object.ReferenceEquals(this.segments, other.segments);
	}

	public override bool Equals(object obj)
	{
		return obj is Segment<T> && this.Equals((Segment<T>)obj);
	}

	public override int GetHashCode()
	{
		int hash = this.array != null ? this.array.GetHashCode() : (this.segments != null ? this.segments.GetHashCode() : 0);
		hash = hash * 397 ^ this.count;
		hash = hash * 397 ^ this.offset;
		return hash;
	}

	public static bool operator ==(Segment<T> left, Segment<T> right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(Segment<T> left, Segment<T> right)
	{
		return !left.Equals(right);
	}

	/// <summary>
	/// A null array gives a default segment.
	/// </summary>
	public static implicit operator Segment<T>(T[] array)
	{
		if (array == null)
		{
			return default(Segment<T>);
		}
		return new Segment<T>(array);
	}

	public static implicit operator Segment<T>(ArraySegment<T> segment)
	{
		if (segment.Array == null)
		{
			return default(Segment<T>);
		}
		return new Segment<T>(segment.Array, segment.Offset, segment.Count);
	}

	/// <summary>
	/// A chained segment has no single array, so it cannot be cast.
	/// </summary>
	public static explicit operator ArraySegment<T>(Segment<T> segment)
	{
		if (segment.segments != null)
		{
			throw new InvalidOperationException();
		}
		if (segment.array == null)
		{
			return default(ArraySegment<T>);
		}
		return new ArraySegment<T>(segment.array, segment.offset, segment.count);
	}
}
