/*
 * Represents the key share extension body in the form that carries one selected named group, and
 * converts between it and the generic TlsExtension. Parsing runs through FromExtension, reached by
 * the implicit conversion or by the cached Parser delegate. Serialization runs through
 * ToExtension, which builds a TypedExtension whose writer emits a 2-byte length and then the
 * 2-byte group code. A default value has IsPresent false and cannot be serialized.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct KeyShareHelloRetryRequestExtension : IEquatable<KeyShareHelloRetryRequestExtension>
{
	#region Constants

	/// <summary>
	/// Byte size of the body after its length prefix: one big-endian 16-bit group code.
	/// </summary>
	public const int NamedGroupLength = 2;

	#endregion

	[FieldOnly]
	private static Func<TlsExtension, KeyShareHelloRetryRequestExtension> s_fromExtensionFunc = FromExtension;
	[FieldOnly]
	private readonly bool m_hasValue;
	[FieldOnly]
	private readonly ExtensionType2 m_selectedGroup;

	public KeyShareHelloRetryRequestExtension(ExtensionType2 selectedGroup)
	{
		// Validation happens before any field is set, so a group that fails the check never yields
		// a present instance.
		TlsValues.ValidateNamedGroup(selectedGroup);

		m_selectedGroup = selectedGroup;
		m_hasValue = true;
	}

	public bool IsPresent => m_hasValue;

	public ExtensionType2 SelectedGroup => m_selectedGroup;

	public static Func<TlsExtension, KeyShareHelloRetryRequestExtension> Parser => s_fromExtensionFunc;

	#region Conversion

	public static implicit operator KeyShareHelloRetryRequestExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	private static KeyShareHelloRetryRequestExtension FromExtension(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.KeyShare)
			throw new InvalidCastException();

		IStreamBuffer buffer = new BinaryBuffer(extension.Data);
		// Data starts with a 16-bit length, and only 2 is accepted, so 00 02 followed by two group
		// bytes is the only shape that parses.
		var length = buffer.ReadUInt16BigEndian();
		if (length != NamedGroupLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var selectedGroup = (ExtensionType2)buffer.ReadUInt16BigEndian();

		// Any bytes left after the group fail decoding.
		if (!ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new KeyShareHelloRetryRequestExtension(selectedGroup);
	}

	public static implicit operator TlsExtension(KeyShareHelloRetryRequestExtension keyShareHelloRetryRequestExtension)
	{
		return keyShareHelloRetryRequestExtension.ToExtension();
	}

	public TlsExtension ToExtension()
	{
		if (!IsPresent)
			ExceptionHelpers.ThrowInvalidType<KeyShareHelloRetryRequestExtension>();

		var selectedGroup = SelectedGroup;
		ushort length = NamedGroupLength;

		return new TypedExtension<KeyShareHelloRetryRequestExtension>(
			ExtensionType.KeyShare,
			this,
			buffer =>
			{
				buffer.WriteUInt16BigEndian(length);
				buffer.WriteUInt16BigEndian((ushort)selectedGroup);
			},
			length);
	}

	#endregion

	#region IEquatable Members

	public bool Equals(KeyShareHelloRetryRequestExtension other)
	{
		return SelectedGroup == other.SelectedGroup;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is KeyShareHelloRetryRequestExtension && Equals((KeyShareHelloRetryRequestExtension)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// The group code alone serves as the hash, which matches Equals comparing only the
			// group.
			return (ushort)SelectedGroup;
		}
	}

	#endregion
}
