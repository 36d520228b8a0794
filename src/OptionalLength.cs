/*
 * Represents a positive bit length or its absence; the default value is absent, and an absent
 * length reports -1.
 */
using System;

/// <summary>
/// A length in bits that may be absent.
/// </summary>
internal struct OptionalLength : IEquatable<OptionalLength>
{
	public const int NoValue = -1;

	[FieldOnly]
	private int length;
	private bool hasValue;

	public OptionalLength(int length)
	{
		// Assigning default first lets the constructor set HasValue through its property before
		// every field has been assigned.
		this = default(OptionalLength);
		if (length <= 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(60542));
		this.length = length;
		this.HasValue = true;
	}

	public bool HasValue
	{
		get { return this.hasValue; }
		private set { this.hasValue = value; }
	}

	public int Length
	{
		get
		{
			if (!this.HasValue)
				return NoValue;
			return this.length;
		}
	}

	public int ByteLength
	{
		get
		{
			if (!this.HasValue)
				return NoValue;
			// Integer division truncates, so 2048 bits gives 256 bytes and 12 bits gives 1.
			return this.length / 8;
		}
	}

	public bool Equals(OptionalLength other)
	{
		// Compares Length, so two absent values are equal, and an absent value never equals a
		// present one because present lengths are always positive.
		return this.Length == other.Length;
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
			return false;
		if (obj is OptionalLength)
			return this.Equals((OptionalLength)obj);
		return false;
	}

	public override int GetHashCode()
	{
		return this.Length;
	}

	public static bool operator ==(OptionalLength left, OptionalLength right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(OptionalLength left, OptionalLength right)
	{
		return !left.Equals(right);
	}

	public static implicit operator int(OptionalLength value)
	{
		return value.Length;
	}
}
