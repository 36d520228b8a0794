/*
 * Represents the supported groups extension as a list of 16-bit group codes and converts it to and
 * from TlsExtension. FromExtension reads an outer length and then the list's byte length, reads
 * length / 2 codes with ReadNamedGroup, and requires the data to end there. ToExtension writes the
 * outer length, the list length and each code big-endian. A default value has IsPresent false and
 * cannot be serialized.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct SupportedGroupsExtension : IEquatable<SupportedGroupsExtension>
{
	#region Constants

	/// <summary>
	/// Bounds for the list's byte length; the minimum of 2 is a single group.
	/// </summary>
	public const int MinimumLength = 2;
	public const int MaximumLength = 65535;

	#endregion

	[FieldOnly]
	private static Func<TlsExtension, SupportedGroupsExtension> s_fromExtensionFunc = FromExtension;
	[FieldOnly]
	private readonly Segment<ExtensionType2> m_namedGroups;
	[FieldOnly]
	private readonly bool m_hasValue;

	public SupportedGroupsExtension(Segment<ExtensionType2> namedGroups)
	{
		if (namedGroups.IsEmpty)
			throw new ArgumentNullException(StringLookup.GetString(52123));

		m_namedGroups = namedGroups;
		m_hasValue = true;
	}

	public bool IsPresent => m_hasValue;

	public Segment<ExtensionType2> NamedGroups => m_namedGroups;

	public static Func<TlsExtension, SupportedGroupsExtension> Parser => s_fromExtensionFunc;

	public static implicit operator TlsExtension(SupportedGroupsExtension namedGroupExtension)
	{
		return namedGroupExtension.ToExtension();
	}

	public static explicit operator SupportedGroupsExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	private static SupportedGroupsExtension FromExtension(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.SupportedGroups)
			throw new InvalidCastException();

		IStreamBuffer buffer = new BinaryBuffer(extension.Data);
		var extensionLength = buffer.ReadUInt16BigEndian();
		// The outer length must be at least 2 before the inner list length is read.
		if (extensionLength < MinimumLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var length = buffer.ReadUInt16BigEndian();
		// The list length must be in range and even, because each code takes 2 bytes. A length of
		// 6 gives a count of 3, while 5 fails.
		if (length < MinimumLength || length > MaximumLength || !IsEven(length))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var count = length / 2;
		var namedGroupList = ByteReaderExtensions.ReadArray<ExtensionType2>(buffer, ReadNamedGroup, count);

		// Bytes left after the last code fail decoding.
		if (!ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new SupportedGroupsExtension((Segment<ExtensionType2>)namedGroupList);
	}

	private static ExtensionType2 ReadNamedGroup(IStreamBuffer buffer)
	{
		return (ExtensionType2)buffer.ReadUInt16BigEndian();
	}

	private static bool IsEven(int length)
	{
		var result = length % 2;
		return result == 0;
	}

	public TlsExtension ToExtension()
	{
		if (!IsPresent)
			ExceptionHelpers.ThrowInvalidType<SupportedGroupsExtension>();

		var namedGroups = NamedGroups;
		// For example, 3 groups give sizeByte 6 and length 8, so the writer emits 00 08, then 00
		// 06, then the three codes.
		var sizeByte = (ushort)namedGroups.Count * 2;
		var length = (ushort)(sizeByte + 2);

		return new TypedExtension<SupportedGroupsExtension>(
			ExtensionType.SupportedGroups,
			this,
			buffer =>
			{
				buffer.WriteUInt16BigEndian(length);
				buffer.WriteUInt16BigEndian((ushort)sizeByte);
				namedGroups.ForEach(n => buffer.WriteUInt16BigEndian((ushort)n));
			},
			length);
	}

	#region IEquatable

	public bool Equals(SupportedGroupsExtension other)
	{
		// Equality and hashing rely only on the group segment.
		return m_namedGroups.Equals(other.m_namedGroups);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is SupportedGroupsExtension && Equals((SupportedGroupsExtension)obj);
	}

	public override int GetHashCode()
	{
		return m_namedGroups.GetHashCode();
	}

	#endregion
}
