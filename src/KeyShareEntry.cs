/*
 * Represents one key share: a two-byte group code and a length-prefixed key exchange value. Parse
 * reads that layout from a stream, WriteTo writes it back, and GetLength reports its size, which
 * KeyShareExtension sums to size its list. A default instance has IsInitialized false and cannot
 * be written.
 */
using System;

#pragma warning disable 1591

/// <summary>
/// KeyShareEntry.
/// 
/// From RFC 8446:
/// Newest: https://tools.ietf.org/html/rfc8446#section-4.2.8
/// </summary>
/// <remarks>
/// struct {
///     NamedGroup group;
///     opaque key_exchange<1..2^16-1>;
/// } KeyShareEntry;
/// </remarks>
internal struct KeyShareEntry : IEquatable<KeyShareEntry>
{
	public const int MinKeyLength = 1;
	public const int MaxKeyLength = 65535;

	public KeyShareEntry(
		ExtensionType2 group, 
		Segment<byte> keyExchange) : this()
	{
		// Constructed entries always carry a segment; default instances bypass this check and fail
		// later in WriteTo.
		if (keyExchange.IsNull)
		{
			throw new ArgumentNullException(nameof(keyExchange));
		}

		Group = group;
		KeyExchange = keyExchange;
		IsInitialized = true;
	}

	public ExtensionType2 Group { get; }
	public Segment<byte> KeyExchange { get; }
	public bool IsInitialized { get; }

	public ushort GetLength()
	{
		// Two bytes of group, two of length, then the key: a 32-byte key gives 36.
		return (ushort) (2 + 2 + KeyExchange.Count);
	}

	public void WriteTo(BinaryBuffer writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(nameof(writer));
		}

		if (!IsInitialized)
		{
			ExceptionHelpers.ThrowInvalidType<KeyShareEntry>();
		}

		writer.WriteUInt16BigEndian((ushort) Group);
		writer.WriteUInt16BigEndian((ushort) KeyExchange.Count);
		ByteWriterExtensions.WriteBuffer(writer, KeyExchange);
	}

	public static KeyShareEntry Parse(IStreamBuffer reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(nameof(reader));
		}

		var number = reader.ReadUInt16BigEndian();
		// Any 16-bit value is cast without checking that it names a defined group.
		var group = (ExtensionType2)number;
		
		var keyExchangeLength = reader.ReadUInt16BigEndian();
		// An empty key exchange is rejected, matching the lower bound of 1.
		if (keyExchangeLength < MinKeyLength || keyExchangeLength > MaxKeyLength) {
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		var keyExchange = ByteReaderExtensions.ReadBytes(reader, keyExchangeLength);

		return new KeyShareEntry(group, keyExchange);
	}

	public bool Equals(KeyShareEntry other)
	{
		// IsInitialized takes part, so a default entry never equals a constructed one.
		return IsInitialized == other.IsInitialized && Group == other.Group && KeyExchange.Equals(other.KeyExchange);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}

		return obj is KeyShareEntry && Equals((KeyShareEntry) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = IsInitialized.GetHashCode();
			hashCode = (hashCode * 397) ^ (ushort) Group;
			hashCode = (hashCode * 397) ^ KeyExchange.GetHashCode();
			return hashCode;
		}
	}
}
