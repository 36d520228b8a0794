using System;

/// <summary>
/// Pair of byte sequences.
/// </summary>
internal struct ByteSequencePair
	: IEquatable<ByteSequencePair>
{
	private bool isPresent;
	private Segment<byte> first;
	private Segment<byte> second;

	/// <summary>
	/// Creates new instance of <see cref="ByteSequencePair"/>.
	/// </summary>
	/// <param name="first">The first sequence.</param>
	/// <param name="second">The second sequence.</param>
	public ByteSequencePair(Segment<byte> first, Segment<byte> second)
		: this()
	{
		// Both sequences must be non-default; empty segments are still accepted.
		if (first.IsNull)
			throw new ArgumentNullException(StringLookup.GetString(54403));
		if (second.IsNull)
			throw new ArgumentNullException(StringLookup.GetString(54401));

		First = first;
		Second = second;
		// IsPresent stays false for a default struct and is only set through this constructor.
		IsPresent = true;
	}

	/// <summary>
	/// Is this pair present?
	/// </summary>
	public bool IsPresent
	{
		get { return isPresent; }
		private set { isPresent = value; }
	}

	/// <summary>
	/// Fixed length.
	/// </summary>
	public byte FixedLength
	{
		// The value 4 is constant and does not depend on the content of either sequence.
		get { return 4; }
	}

	/// <summary>
	/// The first sequence.
	/// </summary>
	public Segment<byte> First
	{
		get { return first; }
		private set { first = value; }
	}

	/// <summary>
	/// The second sequence.
	/// </summary>
	public Segment<byte> Second
	{
		get { return second; }
		private set { second = value; }
	}

	/// <summary>
	/// IsPresent is compared first, so a default pair never equals one built through the
	/// constructor.
	/// </summary>
	public bool Equals(ByteSequencePair other)
	{
		return IsPresent == other.IsPresent
			&& First.Equals(other.First)
			&& Second.Equals(other.Second);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is ByteSequencePair && Equals((ByteSequencePair)obj);
	}

	public override int GetHashCode()
	{
		var result = IsPresent.GetHashCode();
		result = (result * 397) ^ First.GetHashCode();
		result = (result * 397) ^ Second.GetHashCode();
		return result;
	}
}
