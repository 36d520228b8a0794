/*
 * Wraps a non-empty segment of PskIdentityEntry values. Equality and hashing delegate to that
 * segment, and a default value has IsPresent false.
 */
using System;

internal struct PskIdentityEntryList : IEquatable<PskIdentityEntryList>
{
	[FieldOnly]
	private readonly bool m_hasValue;
	[FieldOnly]
	private readonly Segment<PskIdentityEntry> m_entries;

	public PskIdentityEntryList(Segment<PskIdentityEntry> entries)
	{
		// Empty input throws ArgumentNullException, so a present list always has at least one
		// entry.
		if (entries.IsEmpty)
			throw new ArgumentNullException(StringLookup.GetString(54284));

		m_entries = entries;
		m_hasValue = true;
	}

	public Segment<PskIdentityEntry> Entries => m_entries;

	public bool IsPresent => m_hasValue;

	public bool Equals(PskIdentityEntryList other)
	{
		return Entries.Equals(other.Entries);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PskIdentityEntryList && Equals((PskIdentityEntryList)obj);
	}

	public override int GetHashCode()
	{
		return Entries.GetHashCode();
	}
}
