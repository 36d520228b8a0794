/*
 * Holds an identity of 1 to 65535 bytes and a 32-bit age value. It encodes them as a big-endian
 * 16-bit length, the identity bytes, and then the age as a big-endian 32-bit number. Read and
 * Write use this same order. Read builds the value through the constructor, so a zero-length
 * identity read from the stream throws ArgumentException. A default instance has HasValue false,
 * and GetEncodedLength and Write throw for it.
 */
using System;

internal struct PskIdentity : IEquatable<PskIdentity>
{
	public const int MaxLength = 65535;
	public const int MinLength = 1;

	private bool hasValue;
	private Segment<byte> identity;
	private uint obfuscatedTicketAge;

	public PskIdentity(Segment<byte> identity, uint obfuscatedTicketAge) : this()
	{
		if (identity.IsEmpty || identity.Count > MaxLength || identity.Count < MinLength)
		{
			throw new ArgumentException(StringLookup.GetString(54328));
		}
		this.identity = identity;
		this.obfuscatedTicketAge = obfuscatedTicketAge;
		this.hasValue = true;
	}

	public bool HasValue
	{
		get
		{
			return this.hasValue;
		}
	}

	public Segment<byte> Identity
	{
		get
		{
			return this.identity;
		}
	}

	public uint ObfuscatedTicketAge
	{
		get
		{
			return this.obfuscatedTicketAge;
		}
	}

	public bool Equals(PskIdentity other)
	{
		if (!this.Identity.Equals(other.Identity))
		{
			return false;
		}
		return this.ObfuscatedTicketAge == other.ObfuscatedTicketAge;
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (!(obj is PskIdentity))
		{
			return false;
		}
		return this.Equals((PskIdentity)obj);
	}

	public override int GetHashCode()
	{
		// Both fields feed the hash, matching Equals, which compares the identity first and then
		// the age.
		return this.Identity.GetHashCode() * 397 ^ (int)this.ObfuscatedTicketAge;
	}

	public int GetEncodedLength()
	{
		this.EnsureHasValue();
		// Two length bytes, the identity, and four age bytes, so a 10-byte identity encodes to 16.
		return 2 + this.identity.Count + 4;
	}

	public static PskIdentity Read(IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(54355));
		}
		ushort length = reader.ReadUInt16BigEndian();
		Segment<byte> identity = ByteReaderExtensions.ReadBytes(reader, length);
		uint obfuscatedTicketAge = reader.ReadUInt32BigEndian();
		return new PskIdentity(identity, obfuscatedTicketAge);
	}

	public void Write(BinaryBuffer writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(52177));
		}
		this.EnsureHasValue();
		writer.WriteUInt16BigEndian((ushort)this.identity.Count);
		ByteWriterExtensions.WriteBuffer(writer, this.identity);
		writer.WriteUInt32BigEndian(this.obfuscatedTicketAge);
	}

	private void EnsureHasValue()
	{
		if (!this.HasValue)
		{
			ExceptionHelpers.ThrowInvalidType<PskIdentity>();
		}
	}
}
