/*
 * Holds a non-empty list of 16-bit scheme values, typed as CipherSuite, and converts it to and
 * from a TLS extension of type SignatureAlgorithms. Parse reads a 16-bit extension length, a
 * 16-bit list length, and then a number of big-endian values equal to the list length divided by
 * two. ToExtension precomputes both lengths and gives SchemesBodyWriter to TypedExtension to emit
 * the same layout. A default instance has HasValue false, and ToExtension throws for it.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct SignatureSchemeListExtension : IEquatable<SignatureSchemeListExtension>
{
	/// <summary>
	/// The bounds are in bytes of the encoded list, which means one to 32767 two-byte entries.
	/// </summary>
	public const int MinLength = 2;
	public const int MaxLength = 65534;

	private bool hasValue;
	private Segment<CipherSuite> schemes;

	private static Func<TlsExtension, SignatureSchemeListExtension> parser = new Func<TlsExtension, SignatureSchemeListExtension>(Parse);
	private static Func<IStreamBuffer, CipherSuite> schemeReader = new Func<IStreamBuffer, CipherSuite>(ReadScheme);

	public SignatureSchemeListExtension(Segment<CipherSuite> schemes) : this()
	{
		if (schemes.IsEmpty)
		{
			throw new ArgumentNullException(StringLookup.GetString(54311));
		}
		this.schemes = schemes;
		this.hasValue = true;
	}

	public Segment<CipherSuite> Schemes
	{
		get
		{
			return this.schemes;
		}
	}

	public bool HasValue
	{
		get
		{
			return this.hasValue;
		}
	}

	public static Func<TlsExtension, SignatureSchemeListExtension> Parser
	{
		get
		{
			return parser;
		}
	}

	public static implicit operator TlsExtension(SignatureSchemeListExtension signatureSchemeListExtension)
	{
		return signatureSchemeListExtension.ToExtension();
	}

	public static explicit operator SignatureSchemeListExtension(TlsExtension @extension)
	{
		return Parse(@extension);
	}

	private static SignatureSchemeListExtension Parse(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.SignatureAlgorithms)
		{
			throw new InvalidCastException();
		}
		Segment<byte> data = extension.Data;
		IStreamBuffer reader = new BinaryBuffer(data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		// Fewer than 4 bytes cannot hold the list length and one scheme.
		if (extensionLength < 4)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		ushort listLength = reader.ReadUInt16BigEndian();
		// An odd byte count cannot split into two-byte values.
		if (listLength < MinLength || listLength > MaxLength || IsOdd(listLength))
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		// Each scheme is two bytes, so a list length of 8 yields 4 schemes.
		int count = listLength / 2;
		CipherSuite[] schemes = ByteReaderExtensions.ReadArray<CipherSuite>(reader, schemeReader, count);
		// Bytes left over after the counted schemes make the extension malformed.
		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		return new SignatureSchemeListExtension((Segment<CipherSuite>)schemes);
	}

	public TlsExtension ToExtension()
	{
		SchemesBodyWriter bodyWriter = new SchemesBodyWriter();
		if (!this.HasValue)
		{
			ExceptionHelpers.ThrowInvalidType<SignatureSchemeListExtension>();
		}
		bodyWriter.schemes = this.Schemes;
		// Three schemes give a list length of 6 and an extension length of 8. The extra 2 covers
		// the list-length field itself.
		bodyWriter.listLength = (ushort)(bodyWriter.schemes.Count * 2);
		bodyWriter.extensionLength = (ushort)(bodyWriter.listLength + 2);
		return new TypedExtension<SignatureSchemeListExtension>(ExtensionType.SignatureAlgorithms, this, new Action<BinaryBuffer>(bodyWriter.WriteBody), bodyWriter.extensionLength);
	}

	public bool Equals(SignatureSchemeListExtension other)
	{
		return this.Schemes.Equals(other.Schemes);
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (!(obj is SignatureSchemeListExtension))
		{
			return false;
		}
		return this.Equals((SignatureSchemeListExtension)obj);
	}

	public override int GetHashCode()
	{
		return this.Schemes.GetHashCode();
	}

	/// <summary>
	/// Parse uses this to reject list lengths that are not multiples of two.
	/// </summary>
	private static bool IsOdd(ushort a)
	{
		return !(a % 2 == 0);
	}

	private static CipherSuite ReadScheme(IStreamBuffer reader)
	{
		return (CipherSuite)reader.ReadUInt16BigEndian();
	}

	private sealed class SchemesBodyWriter
	{
		public Segment<CipherSuite> schemes;
		public ushort listLength;
		public ushort extensionLength;

		public void WriteBody(BinaryBuffer writer)
		{
			SchemeWriter schemeWriter = new SchemeWriter();
			schemeWriter.owner = this;
			schemeWriter.writer = writer;
			// Writes the extension length, then the list length, then each scheme big-endian,
			// which is the order Parse expects.
			schemeWriter.writer.WriteUInt16BigEndian(this.extensionLength);
			schemeWriter.writer.WriteUInt16BigEndian(this.listLength);
			this.schemes.ForEach(new Action<CipherSuite>(schemeWriter.WriteScheme));
		}

		internal sealed class SchemeWriter
		{
			public SchemesBodyWriter owner;
			public BinaryBuffer writer;

			public void WriteScheme(CipherSuite scheme)
			{
				this.writer.WriteUInt16BigEndian((ushort)scheme);
			}
		}
	}
}
