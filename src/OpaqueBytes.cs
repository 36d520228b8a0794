/*
 * Holds a byte segment of 32 to 255 bytes and encodes it as a one-byte length prefix followed by
 * the bytes. Read reverses WriteTo and builds the value through the constructor, so decoded data
 * shorter than 32 bytes is rejected there. A default instance has HasValue false, and
 * GetEncodedLength and WriteTo throw for it.
 */
using System;

internal struct OpaqueBytes : IEquatable<OpaqueBytes>
{
	public const int MaxLength = 255;
	public const int MinLength = 32;

	private bool hasValue;
	private Segment<byte> data;

	public OpaqueBytes(Segment<byte> data) : this()
	{
		// The upper bound of 255 is the largest count the single length byte written by WriteTo
		// can carry.
		if (data.IsEmpty || data.Count < MinLength || data.Count > MaxLength)
		{
			throw new ArgumentException(StringLookup.GetString(26928));
		}
		this.data = data;
		this.hasValue = true;
	}

	public Segment<byte> Data
	{
		get
		{
			return this.data;
		}
	}

	public bool HasValue
	{
		get
		{
			return this.hasValue;
		}
	}

	public bool Equals(OpaqueBytes other)
	{
		return this.Data.Equals(other.Data);
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (!(obj is OpaqueBytes))
		{
			return false;
		}
		return this.Equals((OpaqueBytes)obj);
	}

	public override int GetHashCode()
	{
		return this.Data.GetHashCode();
	}

	public int GetEncodedLength()
	{
		this.EnsureHasValue();
		// One prefix byte plus the data, so 40 bytes of data encode to 41.
		return 1 + this.Data.Count;
	}

	public void WriteTo(BinaryBuffer writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58757));
		}
		this.EnsureHasValue();
		writer.WriteByte((byte)this.data.Count);
		ByteWriterExtensions.WriteBuffer(writer, this.data);
	}

	public static OpaqueBytes Read(IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(54355));
		}
		byte length = reader.ReadByte();
		Segment<byte> data = ByteReaderExtensions.ReadBytes(reader, length);
		return new OpaqueBytes(data);
	}

	private void EnsureHasValue()
	{
		if (!this.HasValue)
		{
			ExceptionHelpers.ThrowInvalidType<OpaqueBytes>();
		}
	}
}
