/*
 * Pairs one identity with its binder as byte segments. Equality and hashing combine both segments,
 * and a default value has IsPresent false.
 */
using System;

internal struct PskIdentityEntry : IEquatable<PskIdentityEntry>
{
	[FieldOnly]
	private readonly bool m_hasValue;
	[FieldOnly]
	private readonly Segment<byte> m_identity;
	[FieldOnly]
	private readonly Segment<byte> m_binder;

	public PskIdentityEntry(Segment<byte> identity, Segment<byte> binder)
	{
		// Each argument is compared with a segment made from a null array, and a match is rejected
		// before any field is set.
		if (identity == (Segment<byte>)(byte[])null)
			throw new ArgumentNullException(StringLookup.GetString(54399));

		if (binder == (Segment<byte>)(byte[])null)
			throw new ArgumentNullException(StringLookup.GetString(54375));

		m_identity = identity;
		m_binder = binder;
		m_hasValue = true;
	}

	public bool IsPresent => m_hasValue;

	public Segment<byte> Identity => m_identity;

	public Segment<byte> Binder => m_binder;

	public bool Equals(PskIdentityEntry other)
	{
		return Identity.Equals(other.Identity) && Binder.Equals(other.Binder);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PskIdentityEntry && Equals((PskIdentityEntry)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (Identity.GetHashCode() * 397) ^ Binder.GetHashCode();
		}
	}
}
