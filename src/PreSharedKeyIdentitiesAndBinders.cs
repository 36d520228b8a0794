/*
 * Holds the identities list and the matching binders list of a pre-shared key offer, checks how
 * they pair, and encodes or decodes both as 16-bit length-prefixed lists. ReadFrom reads each list
 * within its length bounds through ByteReaderExtensions.ReadList. The constructor then enforces
 * non-empty lists, present elements and equal counts. ComputeLength and Write both use the same
 * per-element GetEncodedLength sums, so the declared size matches the bytes written.
 */
using System;
using System.Linq;

internal struct PreSharedKeyIdentitiesAndBinders : IEquatable<PreSharedKeyIdentitiesAndBinders>
{
	#region Constants

	/// <summary>
	/// Accepted ranges for the two list lengths read by ReadFrom; a length outside its range fails
	/// decoding.
	/// </summary>
	public const int MinimumIdentitiesLength = 7;
	public const int MaximumIdentitiesLength = 65535;
	public const int MinimumBindersLength = 33;
	public const int MaximumBindersLength = 65535;
	public const string LengthMismatchMessage = "Identities and binders should have same length.";

	#endregion

	[FieldOnly]
	private readonly Segment<PskIdentity> m_identities;
	[FieldOnly]
	private readonly Segment<OpaqueBytes> m_binders;
	[FieldOnly]
	private readonly bool m_hasValue;

	public PreSharedKeyIdentitiesAndBinders(Segment<PskIdentity> identities, Segment<OpaqueBytes> binders)
	{
		// Every identity and every binder must be present, and the counts must match so that index
		// i of one list pairs with index i of the other.
		if (identities.IsEmpty || identities.Any(x => !x.HasValue))
			throw new ArgumentException(StringLookup.GetString(52118));

		if (binders.IsEmpty || binders.Any(x => !x.HasValue))
			throw new ArgumentException(StringLookup.GetString(52107));

		if (identities.Count != binders.Count)
			throw new ArgumentException(StringLookup.GetString(52099));

		m_identities = identities;
		m_binders = binders;
		m_hasValue = true;
	}

	public Segment<PskIdentity> Identities => m_identities;

	public Segment<OpaqueBytes> Binders => m_binders;

	public bool IsPresent => m_hasValue;

	public bool Equals(PreSharedKeyIdentitiesAndBinders other)
	{
		return Identities.Equals(other.Identities) && Binders.Equals(other.Binders);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PreSharedKeyIdentitiesAndBinders && Equals((PreSharedKeyIdentitiesAndBinders)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (Identities.GetHashCode() * 397) ^ Binders.GetHashCode();
		}
	}

	public int ComputeLength()
	{
		EnsureIsSpecified();

		// Each list adds a 2-byte prefix, so 20 bytes of identities and 33 of binders give 2 + 20
		// + 2 + 33 = 57.
		return 2 + GetIdentitiesSize() + 2 + GetBindersDataSize();
	}

	public void Write(BinaryBuffer buffer)
	{
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(52177));

		EnsureIsSpecified();
		// The order matches ReadFrom: the identities prefix and items come first, then the binders
		// prefix and items.
		WriteIdentities(buffer);
		buffer.WriteUInt16BigEndian(GetBindersDataSize());
		m_binders.ForEach(binder => binder.WriteTo(buffer));
	}

	public static PreSharedKeyIdentitiesAndBinders ReadFrom(IStreamBuffer buffer)
	{
		if (buffer == null)
			throw new ArgumentNullException(StringLookup.GetString(54355));

		var identityLength = buffer.ReadUInt16BigEndian();
		if (identityLength < MinimumIdentitiesLength || identityLength > MaximumIdentitiesLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		// ReadList consumes the identities against their declared byte length before the binders
		// length is read.
		var identities = ByteReaderExtensions.ReadList<PskIdentity>(buffer, PskIdentity.Read, identityLength);
		var bindersLength = buffer.ReadUInt16BigEndian();
		if (bindersLength < MinimumBindersLength || bindersLength > MaximumBindersLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var binders = ByteReaderExtensions.ReadList<OpaqueBytes>(buffer, OpaqueBytes.Read, bindersLength);
		// The constructor checks presence and pairing, so a count mismatch in the data surfaces as
		// ArgumentException rather than a decode error.
		return new PreSharedKeyIdentitiesAndBinders(identities, binders);
	}

	/// <summary>
	/// Returns the binders section size including its prefix;
	/// PreSharedKeyExtension.GetBindersLength returns this value.
	/// </summary>
	public int BindersEncodedLength()
	{
		return 2 + GetBindersDataSize();
	}

	private void WriteIdentities(BinaryBuffer buffer)
	{
		buffer.WriteUInt16BigEndian(GetIdentitiesSize());
		m_identities.ForEach(identity => identity.Write(buffer));
	}

	private void EnsureIsSpecified()
	{
		if (IsPresent)
			return;

		ExceptionHelpers.ThrowInvalidType<PreSharedKeyIdentitiesAndBinders>();
	}

	/// <summary>
	/// The sums are cast to ushort to fit the 16-bit length prefixes.
	/// </summary>
	private ushort GetBindersDataSize()
	{
		return (ushort)m_binders.Sum(x => x.GetEncodedLength());
	}

	private ushort GetIdentitiesSize()
	{
		return (ushort)m_identities.Sum(x => x.GetEncodedLength());
	}
}
