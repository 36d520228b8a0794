/*
 * Represents the pre-shared key extension in one of two forms: a client offer holding identities
 * and binders, or a server selection holding a 16-bit index. The constructors set either
 * IsClientOffer or IsServerSelection. ToExtension picks the writer by IsClientOffer and tags the
 * result ClientHello or ServerHello. FromExtension picks the reader by the incoming extension's
 * Flags. The client form delegates its encoding and size to PreSharedKeyIdentitiesAndBinders.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct PreSharedKeyExtension : IEquatable<PreSharedKeyExtension>
{
	#region Constants

	private const int Length = 0;

	#endregion

	[FieldOnly]
	private static Func<TlsExtension, PreSharedKeyExtension> s_fromExtensionFunc = FromExtension;
	[FieldOnly]
	private readonly bool m_hasValue;
	[FieldOnly]
	private readonly PreSharedKeyIdentitiesAndBinders m_offer;
	[FieldOnly]
	private readonly bool m_isAppended;
	[FieldOnly]
	private readonly ushort m_selectedIndex;
	[FieldOnly]
	private readonly bool m_isClientOffer;
	[FieldOnly]
	private readonly bool m_isServerSelection;

	/// <summary>
	/// Builds the client form and rejects an offer that is not present. isAppended is only stored
	/// and exposed through IsAppended.
	/// </summary>
	internal PreSharedKeyExtension(PreSharedKeyIdentitiesAndBinders offer, bool isAppended)
	{
		if (!offer.IsPresent)
			throw new ArgumentException(StringLookup.GetString(54276));

		m_offer = offer;
		m_isAppended = isAppended;
		m_hasValue = true;
		m_isClientOffer = true;
		m_isServerSelection = false;
		m_selectedIndex = 0;
	}

	internal PreSharedKeyExtension(PreSharedKeyIdentitiesAndBinders offer)
		: this(offer, false)
	{
	}

	/// <summary>
	/// Builds the server form. Any index is accepted, and the offer stays default.
	/// </summary>
	public PreSharedKeyExtension(ushort selectedIndex)
	{
		m_offer = default(PreSharedKeyIdentitiesAndBinders);
		m_isAppended = false;
		m_selectedIndex = selectedIndex;
		m_hasValue = true;
		m_isServerSelection = true;
		m_isClientOffer = false;
	}

	public PreSharedKeyIdentitiesAndBinders Offer => m_offer;

	public ushort SelectedIndex => m_selectedIndex;

	public bool IsPresent => m_hasValue;

	public bool IsClientOffer => m_isClientOffer;

	public bool IsServerSelection => m_isServerSelection;

	public bool IsAppended => m_isAppended;

	public static Func<TlsExtension, PreSharedKeyExtension> Parser => s_fromExtensionFunc;

	/// <summary>
	/// Adds 4 bytes to the body size. The server form's 2-byte index gives 6, and an offer whose
	/// ComputeLength is 57 gives 61.
	/// </summary>
	public int ComputeLength()
	{
		return 4 + (IsClientOffer ? Offer.ComputeLength() : 2);
	}

	/// <summary>
	/// Returns the size of the binders section, including its 2-byte prefix, as reported by the
	/// offer's BindersEncodedLength, or 0 for the server form.
	/// </summary>
	public int GetBindersLength()
	{
		if (!IsClientOffer)
			return 0;

		return Offer.BindersEncodedLength();
	}

	/// <summary>
	/// Compares only the index and the offer; IsAppended and the form flags are ignored.
	/// GetHashCode combines the same two values.
	/// </summary>
	public bool Equals(PreSharedKeyExtension other)
	{
		return SelectedIndex == other.SelectedIndex && Offer.Equals(other.Offer);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PreSharedKeyExtension && Equals((PreSharedKeyExtension)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (Offer.GetHashCode() * 397) ^ SelectedIndex.GetHashCode();
		}
	}

	public static implicit operator TlsExtension(PreSharedKeyExtension presharedKeyExtension)
	{
		return presharedKeyExtension.ToExtension();
	}

	/// <summary>
	/// Explicit, unlike the conversion to TlsExtension; parsing throws on a wrong extension type or
	/// malformed data.
	/// </summary>
	public static explicit operator PreSharedKeyExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	public TlsExtension ToExtension()
	{
		if (!IsPresent)
			ExceptionHelpers.ThrowInvalidType<PreSharedKeyExtension>();

		if (!IsClientOffer)
			return ToServerHelloExtension();

		return ToClientHelloExtension();
	}

	private static PreSharedKeyExtension FromExtension(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.PreSharedKey)
			throw new InvalidCastException();

		IStreamBuffer buffer = new BinaryBuffer(extension.Data);
		var length = buffer.ReadUInt16BigEndian();
		// A length under 2 cannot hold even the server's index, so it fails before either form is
		// chosen.
		if (length < 2)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		// Any flag other than ClientHello is read as the server form.
		if (extension.Flags != RecordType.ClientHello)
			return FromServerHelloBuffer(buffer);

		return FromClientHelloBuffer(buffer);
	}

	private TlsExtension ToServerHelloExtension()
	{
		var selectedIndex = m_selectedIndex;

		return new TypedExtension<PreSharedKeyExtension>(
			ExtensionType.PreSharedKey,
			this,
			buffer =>
			{
				// Writes the length prefix 2 and then the index, so index 1 is written as 00 02 00
				// 01.
				buffer.WriteUInt16BigEndian(2);
				buffer.WriteUInt16BigEndian(selectedIndex);
			},
			RecordType.ServerHello,
			2);
	}

	private TlsExtension ToClientHelloExtension()
	{
		var offer = m_offer;
		// The offer's size is computed once here and used both as the written prefix and as the
		// declared length.
		var size = (ushort)offer.ComputeLength();

		return new TypedExtension<PreSharedKeyExtension>(
			ExtensionType.PreSharedKey,
			this,
			buffer =>
			{
				buffer.WriteUInt16BigEndian(size);
				offer.Write(buffer);
			},
			RecordType.ClientHello,
			size);
	}

	private static PreSharedKeyExtension FromServerHelloBuffer(IStreamBuffer buffer)
	{
		ushort selectedIndex = buffer.ReadUInt16BigEndian();

		// Bytes left after the index fail decoding.
		if (!ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new PreSharedKeyExtension(selectedIndex);
	}

	private static PreSharedKeyExtension FromClientHelloBuffer(IStreamBuffer buffer)
	{
		var offer = PreSharedKeyIdentitiesAndBinders.ReadFrom(buffer);

		if (!ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new PreSharedKeyExtension(offer);
	}
}
