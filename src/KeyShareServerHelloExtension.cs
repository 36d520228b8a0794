/*
 * Represents the key share extension as a single KeyShareEntry and converts it to and from
 * TlsExtension. FromExtension reads a 16-bit length that must be nonzero, parses exactly one entry
 * with KeyShareEntry.Parse and requires the data to end there. ToExtension writes the length taken
 * from the entry's GetLength, follows it with the entry, and tags the result with
 * RecordType.ServerHello.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct KeyShareServerHelloExtension : IEquatable<KeyShareServerHelloExtension>
{
	[FieldOnly]
	private static Func<TlsExtension, KeyShareServerHelloExtension> s_fromExtensionFunc = FromExtension;
	[FieldOnly]
	private readonly bool m_hasValue;
	[FieldOnly]
	private readonly KeyShareEntry m_keyShare;

	public KeyShareServerHelloExtension(KeyShareEntry keyShare)
	{
		// An uninitialized entry is refused here, so every present instance holds an initialized
		// entry.
		if (!keyShare.IsInitialized)
			throw new ArgumentNullException(StringLookup.GetString(52170));

		m_keyShare = keyShare;
		m_hasValue = true;
	}

	public bool IsPresent => m_hasValue;

	public KeyShareEntry KeyShare => m_keyShare;

	public static Func<TlsExtension, KeyShareServerHelloExtension> Parser => s_fromExtensionFunc;

	#region Conversion

	public static implicit operator KeyShareServerHelloExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	private static KeyShareServerHelloExtension FromExtension(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.KeyShare)
			throw new InvalidCastException();

		IStreamBuffer buffer = new BinaryBuffer(extension.Data);
		var length = buffer.ReadUInt16BigEndian();
		// Only a zero length is rejected here; trailing data beyond the parsed entry is caught by
		// the end-of-data check below.
		if (length == 0)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var share = KeyShareEntry.Parse(buffer);

		if (!ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new KeyShareServerHelloExtension(share);
	}

	public static implicit operator TlsExtension(KeyShareServerHelloExtension keyShareServerHelloExtension)
	{
		return keyShareServerHelloExtension.ToExtension();
	}

	public TlsExtension ToExtension()
	{
		// A default instance, or one whose entry is uninitialized, fails here before any writer is
		// built.
		if (!IsPresent || !KeyShare.IsInitialized)
			throw new InvalidOperationException(StringLookup.GetString(52222));

		// A lambda inside a struct cannot capture this, so the entry is copied into a local that
		// the writer closes over.
		var keyShare = KeyShare;
		// The extension data is the single entry; for an entry of 36 bytes the length is 36.
		var length = keyShare.GetLength();

		return new TypedExtension<KeyShareServerHelloExtension>(
			ExtensionType.KeyShare,
			this,
			buffer =>
			{
				buffer.WriteUInt16BigEndian(length);
				keyShare.WriteTo(buffer);
			},
			RecordType.ServerHello,
			length);
	}

	#endregion

	#region IEquatable Members

	public bool Equals(KeyShareServerHelloExtension other)
	{
		// Equality and hashing both delegate to the entry, so IsPresent plays no part in either.
		return m_keyShare.Equals(other.m_keyShare);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareServerHelloExtension && Equals((KeyShareServerHelloExtension)obj);
	}

	public override int GetHashCode()
	{
		return m_keyShare.GetHashCode();
	}

	#endregion
}
