/*
 * Converts the ClientHello key_share extension between a list of KeyShareEntry values and its raw
 * payload. The payload is a two-byte outer length, a two-byte list length, and the entries back to
 * back. TlsExtension.Create picks this parser only when the source is ClientHello. CastFrom reads
 * the list with ReadEntries and ParseEntry, and BuildExtension sizes it with AddEntryLength and
 * writes it lazily through a delegate.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#pragma warning disable 1591

/// <summary>
/// key_share
/// </summary>
internal struct KeyShareExtension : IEquatable<KeyShareExtension>
{
	[FieldOnly]
	private static readonly Func<TlsExtension, KeyShareExtension> _extensionParser = new Func<TlsExtension, KeyShareExtension>(CastFrom);

	/// <summary>
	/// A cached delegate handed to ByteReaderExtensions.ReadList to parse each entry.
	/// </summary>
	[FieldOnly]
	private static readonly Func<IStreamBuffer, KeyShareEntry> _entryParser = new Func<IStreamBuffer, KeyShareEntry>(ParseEntry);

	[FieldOnly]
	private readonly Segment<KeyShareEntry> _entries;

	[FieldOnly]
	private readonly bool _isValid;

	public KeyShareExtension(Segment<KeyShareEntry> entries) : this()
	{
		_entries = entries;
		_isValid = true;
	}

	public bool IsInitialized => _isValid;

	/// <summary>
	/// Offered key shares.
	/// </summary>
	public Segment<KeyShareEntry> Entries => _entries;

	public static Func<TlsExtension, KeyShareExtension> ExtensionParser => _extensionParser;

	public static implicit operator TlsExtension(KeyShareExtension keyShareClientHelloExtension)
	{
		return keyShareClientHelloExtension.BuildExtension();
	}

	public static explicit operator KeyShareExtension(TlsExtension extension)
	{
		return CastFrom(extension);
	}

	private static KeyShareExtension CastFrom(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.KeyShare)
		{
			throw new InvalidCastException();
		}

		IStreamBuffer reader = new BinaryBuffer(extension.Data);
		var extensionLength = reader.ReadUInt16BigEndian();
		// Two bytes is the least that can hold the list length, so shorter payloads are refused
		// before ReadEntries runs.
		if (extensionLength < 2)
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		var entries = ReadEntries(reader);

		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		return new KeyShareExtension(entries);
	}

	public TlsExtension BuildExtension()
	{
		if (!IsInitialized)
		{
			ExceptionHelpers.ThrowInvalidType<KeyShareExtension>();
		}

		// Copied to a local because a lambda inside a struct cannot capture this.
		var entries = Entries;
		var totalLength = entries.Aggregate(0, AddEntryLength);
		// Example: one entry with a 32-byte key gives totalLength 36 and 38 here. The written data
		// is 40 bytes, and GetLength reports 4 + 38 = 42.
		var bytesToWrite = (ushort) (totalLength + 2);
		var writerAction = new Action<BinaryBuffer>(writer =>
			{
				writer.WriteUInt16BigEndian(bytesToWrite);
				writer.WriteUInt16BigEndian((ushort) totalLength);
				entries.ForEach(entry => entry.WriteTo(writer));
			});

		return new TypedExtension<KeyShareExtension>(ExtensionType.KeyShare, this, writerAction, bytesToWrite);
	}

	public bool Equals(KeyShareExtension other)
	{
		// Only Entries is compared, so _isValid plays no part in equality or hashing.
		return Entries.Equals(other.Entries);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}

		return obj is KeyShareExtension && Equals((KeyShareExtension) obj);
	}

	public override int GetHashCode()
	{
		return Entries.GetHashCode();
	}

	private static Segment<KeyShareEntry> ReadEntries(IStreamBuffer reader)
	{
		var entriesLength = reader.ReadUInt16BigEndian();
		// A zero list length gives an empty segment without calling ReadList.
		if (entriesLength == 0)
		{
			return Segment<KeyShareEntry>.Empty;
		}

		return ByteReaderExtensions.ReadList(reader, _entryParser, entriesLength);
	}

	private static KeyShareEntry ParseEntry(IStreamBuffer reader)
	{
		return KeyShareEntry.Parse(reader);
	}

	private static int AddEntryLength(int total, KeyShareEntry entry)
	{
		return total + entry.GetLength();
	}
}
