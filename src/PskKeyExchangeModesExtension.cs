/*
 * Wraps a non-empty list of one-byte mode values and converts it to and from a TLS extension of
 * type PskKeyExchangeModes. Parse reads a big-endian 16-bit length, a count byte and that many
 * mode bytes. ToExtension produces a TypedExtension whose body writer emits the same layout.
 * SupportsPskKe and SupportsPskDheKe test whether each of the two known modes is in the list. A
 * default instance has HasValue false, and ToExtension throws for it.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct PskKeyExchangeModesExtension : IEquatable<PskKeyExchangeModesExtension>
{
	private bool hasValue;
	private Segment<ByteFlag> modes;

	/// <summary>
	/// A cached delegate, so callers can pass Parse without a new delegate being allocated each
	/// time.
	/// </summary>
	private static Func<TlsExtension, PskKeyExchangeModesExtension> parser = new Func<TlsExtension, PskKeyExchangeModesExtension>(Parse);

	public PskKeyExchangeModesExtension(Segment<ByteFlag> modes) : this()
	{
		if (modes.IsEmpty)
		{
			throw new ArgumentException(StringLookup.GetString(54319));
		}
		this.modes = modes;
		this.hasValue = true;
	}

	public Segment<ByteFlag> Modes
	{
		get
		{
			return this.modes;
		}
	}

	public bool HasValue
	{
		get
		{
			return this.hasValue;
		}
	}

	public static Func<TlsExtension, PskKeyExchangeModesExtension> Parser
	{
		get
		{
			return parser;
		}
	}

	public bool SupportsPskKe()
	{
		return this.ContainsMode(ByteFlag.PskKeyExchange);
	}

	public bool SupportsPskDheKe()
	{
		return this.ContainsMode(ByteFlag.PskDheKeyExchange);
	}

	private bool ContainsMode(ByteFlag mode)
	{
		ModeFilter filter = new ModeFilter();
		filter.mode = mode;
		// Any stops at the first element equal to the requested mode.
		return this.modes.Any(new Func<ByteFlag, bool>(filter.Matches));
	}

	public static implicit operator PskKeyExchangeModesExtension(TlsExtension @extension)
	{
		return Parse(@extension);
	}

	private static PskKeyExchangeModesExtension Parse(TlsExtension extension)
	{
		// A wrong extension type surfaces as InvalidCastException because the implicit conversion
		// operator calls this method.
		if (extension.ExtensionType != ExtensionType.PskKeyExchangeModes)
		{
			throw new InvalidCastException();
		}
		IStreamBuffer reader = new BinaryBuffer(extension.Data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		// A length of zero cannot hold even the count byte.
		if (extensionLength < 1)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		byte count = reader.ReadByte();
		ByteFlag[] modes = ByteReaderExtensions.ReadArray<ByteFlag>(reader, new Func<IStreamBuffer, ByteFlag>(ReadMode), count);
		// Trailing bytes after the counted modes make the extension malformed.
		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		// A count of zero yields an empty array, which the constructor rejects with
		// ArgumentException.
		return new PskKeyExchangeModesExtension((Segment<ByteFlag>)modes);
	}

	private static ByteFlag ReadMode(IStreamBuffer reader)
	{
		return (ByteFlag)reader.ReadByte();
	}

	public static implicit operator TlsExtension(PskKeyExchangeModesExtension keyShareHelloRetryRequest)
	{
		return keyShareHelloRetryRequest.ToExtension();
	}

	public TlsExtension ToExtension()
	{
		ModesBodyWriter bodyWriter = new ModesBodyWriter();
		if (!this.HasValue)
		{
			ExceptionHelpers.ThrowInvalidType<PskKeyExchangeModesExtension>();
		}
		bodyWriter.modes = this.Modes;
		// The leading length covers the count byte plus one byte per mode. Two modes give a length
		// of 3 and a body of five bytes in total.
		bodyWriter.length = bodyWriter.modes.Count;
		bodyWriter.extensionLength = (ushort)(bodyWriter.length + 1);
		return new TypedExtension<PskKeyExchangeModesExtension>(ExtensionType.PskKeyExchangeModes, this, new Action<BinaryBuffer>(bodyWriter.WriteBody), bodyWriter.extensionLength);
	}

	public bool Equals(PskKeyExchangeModesExtension other)
	{
		return this.Modes.Equals(other.Modes);
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (!(obj is PskKeyExchangeModesExtension))
		{
			return false;
		}
		return this.Equals((PskKeyExchangeModesExtension)obj);
	}

	public override int GetHashCode()
	{
		return this.Modes.GetHashCode();
	}

	private sealed class ModeFilter
	{
		public ByteFlag mode;

		public bool Matches(ByteFlag candidate)
		{
			return candidate.Equals(this.mode);
		}
	}

	private sealed class ModesBodyWriter
	{
		public Segment<ByteFlag> modes;
		public int length;
		public ushort extensionLength;

		public void WriteBody(BinaryBuffer writer)
		{
			// Writes the 16-bit length, then the count byte, then each mode byte, in the order
			// Parse reads them.
			ModeWriter modeWriter = new ModeWriter();
			modeWriter.owner = this;
			modeWriter.writer = writer;
			modeWriter.writer.WriteUInt16BigEndian(this.extensionLength);
			modeWriter.writer.WriteByte((byte)this.length);
			this.modes.ForEach(new Action<ByteFlag>(modeWriter.WriteMode));
		}

		internal sealed class ModeWriter
		{
			public ModesBodyWriter owner;
			public BinaryBuffer writer;

			public void WriteMode(ByteFlag mode)
			{
				this.writer.WriteByte((byte)mode);
			}
		}
	}
}
