/*
 * Models two TLS 1.3 handshake extensions, application-layer protocol negotiation and certificate
 * authorities, plus a certificate entry, and converts each between a typed struct and the generic
 * TlsExtension whose Data holds the wire bytes. Parsing runs through an explicit cast or the
 * static Parser delegate: it checks the extension type, reads big-endian length prefixes with a
 * BinaryBuffer, validates each length and requires the buffer to be fully consumed. Serializing
 * runs the other way through ToExtension or an implicit cast. All lengths are computed and checked
 * up front, and a small helper object's write method is handed to TypedExtension as the writer. A
 * registry of optional components, all empty at start, is shared through one static instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

/// <summary>
/// Holds one optional slot per component type, each set to Option.Empty by the constructor. Every
/// slot except RecordProtector has a public setter, so any caller can replace it. Values written
/// through Instance are seen by every later reader of Instance.
/// </summary>
internal class ExtensionRegistry
{
	private Option<CipherSuiteBase> cipherSuite;
	private Option<CertificateIdentity> certificateIdentity;
	private Option<NamedGroupFactory> namedGroupFactory;
	private Option<HashResolver> hashResolver;
	private Option<KeyProvider3> keyProvider;
	private Option<IRecordProtector> recordProtector;
	private Option<CertificateSource> certificateSource;
	private Option<HandshakeSettings> handshakeSettings;
	private Option<IBufferConverter> bufferConverter;
	private Option<IEntryComparer> entryComparer;
	private Option<TicketIssuer> ticketIssuer;
	private Option<KeyScheduler> keyScheduler;

	public ExtensionRegistry()
	{
		CipherSuite = Option<CipherSuiteBase>.Empty;
		CertificateIdentity = Option<CertificateIdentity>.Empty;
		NamedGroupFactory = Option<NamedGroupFactory>.Empty;
		HashResolver = Option<HashResolver>.Empty;
		KeyProvider = Option<KeyProvider3>.Empty;
		RecordProtector = Option<IRecordProtector>.Empty;
		CertificateSource = Option<CertificateSource>.Empty;
		HandshakeSettings = Option<HandshakeSettings>.Empty;
		BufferConverter = Option<IBufferConverter>.Empty;
		EntryComparer = Option<IEntryComparer>.Empty;
		KeyScheduler = Option<KeyScheduler>.Empty;
		TicketIssuer = Option<TicketIssuer>.Empty;
	}

	public Option<CipherSuiteBase> CipherSuite
	{
		get
		{
			return cipherSuite;
		}
		set
		{
			cipherSuite = value;
		}
	}

	public Option<CertificateIdentity> CertificateIdentity
	{
		get
		{
			return certificateIdentity;
		}
		set
		{
			certificateIdentity = value;
		}
	}

	public Option<NamedGroupFactory> NamedGroupFactory
	{
		get
		{
			return namedGroupFactory;
		}
		set
		{
			namedGroupFactory = value;
		}
	}

	public Option<HashResolver> HashResolver
	{
		get
		{
			return hashResolver;
		}
		set
		{
			hashResolver = value;
		}
	}

	public Option<KeyProvider3> KeyProvider
	{
		get
		{
			return keyProvider;
		}
		set
		{
			keyProvider = value;
		}
	}

	/// <summary>
	/// The setter is private, so outside code can read this slot but not replace it; within this
	/// class only the constructor assigns it, to Empty.
	/// </summary>
	public Option<IRecordProtector> RecordProtector
	{
		get
		{
			return recordProtector;
		}
		private set
		{
			recordProtector = value;
		}
	}

	public Option<CertificateSource> CertificateSource
	{
		get
		{
			return certificateSource;
		}
		set
		{
			certificateSource = value;
		}
	}

	public Option<HandshakeSettings> HandshakeSettings
	{
		get
		{
			return handshakeSettings;
		}
		set
		{
			handshakeSettings = value;
		}
	}

	public Option<IBufferConverter> BufferConverter
	{
		get
		{
			return bufferConverter;
		}
		set
		{
			bufferConverter = value;
		}
	}

	public Option<IEntryComparer> EntryComparer
	{
		get
		{
			return entryComparer;
		}
		set
		{
			entryComparer = value;
		}
	}

	public Option<TicketIssuer> TicketIssuer
	{
		get
		{
			return ticketIssuer;
		}
		set
		{
			ticketIssuer = value;
		}
	}

	public Option<KeyScheduler> KeyScheduler
	{
		get
		{
			return keyScheduler;
		}
		set
		{
			keyScheduler = value;
		}
	}

	public static ExtensionRegistry Instance
	{
		get
		{
			return instance;
		}
	}

	/// <summary>
	/// The static readonly initializer runs before Instance is first read, so Instance never
	/// returns null.
	/// </summary>
	private static readonly ExtensionRegistry instance = new ExtensionRegistry();
}

/// <summary>
/// Holds either a list of protocol names or exactly one name, recorded by the isProtocolList and
/// isSingleProtocol flags. In default(AlpnExtension) isInitialized is false, and ToExtension checks
/// that flag before building any writer.
/// </summary>
internal struct AlpnExtension : IEquatable<AlpnExtension>
{
	/// <summary>
	/// List bounds apply to the outer 16-bit length. That length counts the 2-byte inner
	/// list-length field plus all entries, so 2 is its smallest value, reached by a list with no
	/// entries.
	/// </summary>
	private const int MinListLength = 2;

	private const int MaxListLength = 65535;

	private const int MinNameLength = 1;

	/// <summary>
	/// These bounds follow from the single length byte written before each name; a zero-length name
	/// is refused.
	/// </summary>
	private const int MaxNameLength = 255;

	private const string InvalidNameLengthMessage = "AppLayerProtocolNegotiation extension - invalid length of the utf8 encoded protocol name.";

	[FieldOnly]
	private RecordType role;

	[FieldOnly]
	private Segment<string> protocolNames;

	[FieldOnly]
	private bool isProtocolList;

	[FieldOnly]
	private bool isSingleProtocol;

	[FieldOnly]
	private bool isInitialized;

	[FieldOnly]
	private string protocolName;

	/// <summary>
	/// A null segment (IsNull) is refused; an empty one is accepted.
	/// </summary>
	public AlpnExtension(Segment<string> names, RecordType role)
	{
		// Assigning default first zeroes every field, so protocolName stays null in the list form.
		this = default(AlpnExtension);
		if (names.IsNull)
		{
			throw new ArgumentException(StringLookup.GetString(51836));
		}
		this.role = role;
		protocolNames = names;
		isProtocolList = true;
		isSingleProtocol = false;
		isInitialized = true;
	}

	public AlpnExtension(string name, RecordType role)
	{
		// Starting from default leaves protocolNames at its default value in the single form, so
		// ProtocolNames carries no names when IsSingleProtocol is true.
		this = default(AlpnExtension);
		if (string.IsNullOrEmpty(StringLookup.GetString(51819)))
		{
			throw new ArgumentException(StringLookup.GetString(51819));
		}
		this.role = role;
		protocolName = name;
		isProtocolList = false;
		isSingleProtocol = true;
		isInitialized = true;
	}

	public RecordType Role
	{
		get
		{
			return role;
		}
	}

	public Segment<string> ProtocolNames
	{
		get
		{
			return protocolNames;
		}
	}

	public bool IsProtocolList
	{
		get
		{
			return isProtocolList;
		}
	}

	public bool IsSingleProtocol
	{
		get
		{
			return isSingleProtocol;
		}
	}

	public bool IsInitialized
	{
		get
		{
			return isInitialized;
		}
	}

	public string ProtocolName
	{
		get
		{
			return protocolName;
		}
	}

	public static Func<TlsExtension, AlpnExtension> Parser
	{
		get
		{
			return parser;
		}
	}

	/// <summary>
	/// Goes through ToExtension, so the same IsInitialized check and length checks apply to the
	/// conversion.
	/// </summary>
	public static implicit operator TlsExtension(AlpnExtension appLayerProtocolNegotiationExtensionExtension)
	{
		return appLayerProtocolNegotiationExtensionExtension.ToExtension();
	}

	public static explicit operator AlpnExtension(TlsExtension @extension)
	{
		return Parse(@extension);
	}

	/// <summary>
	/// Rejects any other extension type with InvalidCastException, which matches the explicit-cast
	/// entry point. The role comes from the extension's Flags and is stored on the parsed value.
	/// </summary>
	private static AlpnExtension Parse(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.ApplicationLayerProtocolNegotiation)
		{
			throw new InvalidCastException();
		}
		Segment<byte> data = extension.Data;
		// Only a ClientHello is read as a list of names. Any other role is read as exactly one
		// name, which ParseSingle takes with Single().
		if (extension.Flags != RecordType.ClientHello)
		{
			return ParseSingle(data, extension.Flags);
		}
		return ParseList(data, extension.Flags);
	}

	/// <summary>
	/// Picks the writer by form. Each builder computes the outer length now and checks every
	/// encoded name and the list length, so an out-of-range name fails here rather than when bytes
	/// are written. The TypedExtension keeps this value, the role and the length next to the
	/// writer.
	/// </summary>
	public TlsExtension ToExtension()
	{
		if (!IsInitialized)
		{
			ExceptionHelpers.ThrowInvalidType<AlpnExtension>();
		}
		ushort length;
		Action<BinaryBuffer> writer = (!IsSingleProtocol) ? CreateListWriter(out length) : CreateSingleWriter(out length);
		return new TypedExtension<AlpnExtension>(ExtensionType.ApplicationLayerProtocolNegotiation, this, writer, role, length);
	}

	/// <summary>
	/// Compares the three flags and the text produced by FormatNames; role takes no part in the
	/// comparison.
	/// </summary>
	public bool Equals(AlpnExtension other)
	{
		if (isProtocolList == other.isProtocolList && isSingleProtocol == other.isSingleProtocol && isInitialized == other.isInitialized)
		{
			return FormatNames().Equals(other.FormatNames());
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (!object.ReferenceEquals(null, obj))
		{
			if (obj is AlpnExtension)
			{
				return Equals((AlpnExtension)obj);
			}
			return false;
		}
		return false;
	}

	/// <summary>
	/// Folds in the same inputs that Equals compares, multiplying by 397 before each XOR, so values
	/// that compare equal hash equally.
	/// </summary>
	public override int GetHashCode()
	{
		int num = ((object)FormatNames()).GetHashCode();
		num = num * 397 ^ isProtocolList.GetHashCode();
		num = num * 397 ^ isSingleProtocol.GetHashCode();
		return num * 397 ^ isInitialized.GetHashCode();
	}

	/// <summary>
	/// The single form shows ProtocolName, and the list form shows the FormatNames text, one name
	/// per line.
	/// </summary>
	public override string ToString()
	{
		if (IsSingleProtocol)
		{
			return StringUtilities.Format(StringLookup.GetString(51720), new object[1]
			{
				ProtocolName
			});
		}
		return StringUtilities.Format(StringLookup.GetString(51735), new object[1]
		{
			FormatNames()
		});
	}

	/// <summary>
	/// Reads the outer length and checks it lies in 2..65535, then reads the inner list length and
	/// parses entries from that many bytes. Single() then expects exactly one name, and any bytes
	/// left over raise a decode error. Example: 00 05 00 03 02 68 32 gives outer length 5, list
	/// length 3 and one 2-byte name.
	/// </summary>
	private static AlpnExtension ParseSingle(Segment<byte> data, RecordType role)
	{
		IStreamBuffer reader = new BinaryBuffer(data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		CheckListLength(extensionLength);
		ushort listLength = reader.ReadUInt16BigEndian();
		string name = ReadProtocolNames(reader, listLength).Single();
		if (ByteReaderExtensions.IsAtEnd(reader))
		{
			return new AlpnExtension(name, role);
		}
		throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
	}

	private static string DecodeName(byte[] bytes)
	{
		return TextEncodings.Utf8WithoutBom.GetString(bytes);
	}

	/// <summary>
	/// Uses the same framing as ParseSingle, but puts every name read into an array before the
	/// end-of-buffer check. Trailing bytes after the list raise the same decode error.
	/// </summary>
	private static AlpnExtension ParseList(Segment<byte> data, RecordType role)
	{
		IStreamBuffer reader = new BinaryBuffer(data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		CheckListLength(extensionLength);
		ushort listLength = reader.ReadUInt16BigEndian();
		string[] names = ReadProtocolNames(reader, listLength).ToArray();
		if (ByteReaderExtensions.IsAtEnd(reader))
		{
			return new AlpnExtension((Segment<string>)names, role);
		}
		throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
	}

	private static Segment<string> ReadProtocolNames(IStreamBuffer reader, int listLength)
	{
		return ByteReaderExtensions.ReadList<string>(reader, protocolNameReader, listLength);
	}

	/// <summary>
	/// Reads a one-byte length, which can never exceed 255, so CheckNameLength fails here only on
	/// zero. It then decodes that many bytes as UTF-8 without a byte-order mark.
	/// </summary>
	private static string ReadProtocolName(IStreamBuffer reader)
	{
		byte length = reader.ReadByte();
		CheckNameLength(length);
		byte[] bytes = reader.ReadBytes((int)length);
		return DecodeName(bytes);
	}

	/// <summary>
	/// The list form joins names with AppendLine, so every name, the last one included, is followed
	/// by a line break. The single form returns the name unchanged. Equality, hashing and ToString
	/// all rely on this text.
	/// </summary>
	private string FormatNames()
	{
		if (!IsSingleProtocol)
		{
			Segment<string> names = ProtocolNames;
			return ((object)names.Aggregate(new StringBuilder(), new Func<StringBuilder, string, StringBuilder>(AppendName))).ToString();
		}
		return ProtocolName;
	}

	/// <summary>
	/// Encodes each name as UTF-8 and length-checks each encoded name while the array is built. It
	/// then sums one length byte plus the name bytes per entry. Example: "h2" and "http/1.1" encode
	/// to 2 and 8 bytes, the entries take 3 and 9, ListLength is 12 and the outer length is 14.
	/// </summary>
	private Action<BinaryBuffer> CreateListWriter(out ushort extensionLength)
	{
		ProtocolListBuilder builder = new ProtocolListBuilder();
		IEnumerable<Segment<byte>> encoded = Enumerable.Select<string, Segment<byte>>((IEnumerable<string>)ProtocolNames, new Func<string, Segment<byte>>(EncodeName));
		builder.Names = Enumerable.ToArray<Segment<byte>>(SequenceExtensions.Peek<Segment<byte>>(encoded, new Action<Segment<byte>>(CheckEncodedNameLength)));
		builder.ListLength = Enumerable.Sum<Segment<byte>>((IEnumerable<Segment<byte>>)builder.Names, new Func<Segment<byte>, int>(GetEntryLength));
		// The extra 2 covers the inner list-length field that WriteTo writes right after the outer
		// length.
		builder.ExtensionLength = (ushort)(builder.ListLength + 2);
		CheckListLength(builder.ExtensionLength);
		extensionLength = builder.ExtensionLength;
		return new Action<BinaryBuffer>(builder.WriteTo);
	}

	/// <summary>
	/// Example: "h2" gives NameBytes of 2, EntryLength 3 and ExtensionLength 5. WriteSingle then
	/// emits 00 05 00 03 02 followed by the two name bytes, the same layout ParseSingle reads back.
	/// </summary>
	private Action<BinaryBuffer> CreateSingleWriter(out ushort extensionLength)
	{
		SingleProtocolWriter writer = new SingleProtocolWriter();
		writer.NameBytes = EncodeName(ProtocolName);
		CheckNameLength(writer.NameBytes.Count);
		writer.EntryLength = writer.NameBytes.Count + 1;
		writer.ExtensionLength = (ushort)(writer.EntryLength + 2);
		CheckListLength(writer.ExtensionLength);
		extensionLength = writer.ExtensionLength;
		return new Action<BinaryBuffer>(writer.WriteSingle);
	}

	/// <summary>
	/// Takes an int so that both ushort values read from the wire and computed sums can be checked;
	/// any value below 2 throws a decode error.
	/// </summary>
	private static void CheckListLength(int length)
	{
		if (length >= MinListLength && length <= MaxListLength)
		{
			return;
		}
		throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
	}

	private static Segment<byte> EncodeName(string name)
	{
		return (Segment<byte>)TextEncodings.Utf8WithoutBom.GetBytes(name);
	}

	private static void CheckNameLength(int length)
	{
		if (length >= MinNameLength && length <= MaxNameLength)
		{
			return;
		}
		throw new Tls13DecodeErrorException(StringLookup.GetString(51913));
	}

	/// <summary>
	/// AppendLine adds the platform newline after each name, which is what gives FormatNames its
	/// trailing line break.
	/// </summary>
	private static StringBuilder AppendName(StringBuilder builder, string name)
	{
		return builder.AppendLine(name);
	}

	private static void CheckEncodedNameLength(Segment<byte> name)
	{
		CheckNameLength(name.Count);
	}

	/// <summary>
	/// The extra 1 is the length byte that WriteProtocol writes before each name.
	/// </summary>
	private static int GetEntryLength(Segment<byte> name)
	{
		return name.Count + 1;
	}

	/// <summary>
	/// The reader delegate is cached once and passed to ReadList, which calls it to read each
	/// entry.
	/// </summary>
	[FieldOnly]
	private static readonly Func<IStreamBuffer, string> protocolNameReader = ReadProtocolName;

	[FieldOnly]
	private static readonly Func<TlsExtension, AlpnExtension> parser = Parse;

	/// <summary>
	/// Holds the values computed in CreateListWriter. WriteTo writes exactly these numbers, so
	/// Names, ListLength and ExtensionLength have to agree with each other.
	/// </summary>
	private sealed class ProtocolListBuilder
	{
		public Segment<byte>[] Names;

		public int ListLength;

		public ushort ExtensionLength;

		public ProtocolListBuilder()
		{
		}

		public void WriteTo(BinaryBuffer writer)
		{
			ProtocolWriteState state = new ProtocolWriteState();
			state.Owner = this;
			state.Writer = writer;
			state.Writer.WriteUInt16BigEndian(ExtensionLength);
			state.Writer.WriteUInt16BigEndian((ushort)ListLength);
			SequenceExtensions.ForEach<Segment<byte>>(Names, new Action<Segment<byte>>(state.WriteProtocol));
		}

		/// <summary>
		/// Pairs the target buffer with the owning builder so that WriteProtocol can be passed to
		/// ForEach; each name is written as a one-byte count followed by its bytes.
		/// </summary>
		internal sealed class ProtocolWriteState
		{
			public ProtocolListBuilder Owner;

			public BinaryBuffer Writer;

			public ProtocolWriteState()
			{
			}

			public void WriteProtocol(Segment<byte> name)
			{
				// The byte cast cannot truncate, because CreateListWriter already checked every
				// encoded name to 1..255 bytes.
				Writer.WriteByte((byte)name.Count);
				ByteWriterExtensions.WriteBuffer(Writer, name);
			}
		}
	}

	private sealed class SingleProtocolWriter
	{
		public Segment<byte> NameBytes;

		public int EntryLength;

		public ushort ExtensionLength;

		public SingleProtocolWriter()
		{
		}

		/// <summary>
		/// Writes EntryLength in the list-length position, since the list holds exactly one entry.
		/// </summary>
		public void WriteSingle(BinaryBuffer writer)
		{
			writer.WriteUInt16BigEndian(ExtensionLength);
			writer.WriteUInt16BigEndian((ushort)EntryLength);
			writer.WriteByte((byte)NameBytes.Count);
			ByteWriterExtensions.WriteBuffer(writer, NameBytes);
		}
	}
}

/// <summary>
/// Wraps a list of distinguished names. hasAuthorities is false only in
/// default(CertificateAuthoritiesExtension), and ToExtension checks it before encoding.
/// </summary>
internal struct CertificateAuthoritiesExtension : IEquatable<CertificateAuthoritiesExtension>
{
	/// <summary>
	/// The smallest payload is a 2-byte list length, a 2-byte name length and one name byte, 5 in
	/// total. MinNameEntryLength, 3, is the size of the smallest single entry.
	/// </summary>
	public const int MinPayloadLength = 5;

	public const int MaxPayloadLength = 65535;

	public const int MinNameEntryLength = 3;

	public const int MaxNameLength = 65535;

	public const int MinNameLength = 1;

	public const int MaxListLength = 65535;

	[FieldOnly]
	private Segment<DistinguishedName> authorities;

	[FieldOnly]
	private bool hasAuthorities;

	public CertificateAuthoritiesExtension(Segment<DistinguishedName> authorities)
	{
		this = default(CertificateAuthoritiesExtension);
		if (authorities.IsNull)
		{
			throw new ArgumentException(StringLookup.GetString(51887));
		}
		this.authorities = authorities;
		hasAuthorities = true;
	}

	public bool HasAuthorities
	{
		get
		{
			return hasAuthorities;
		}
	}

	public Segment<DistinguishedName> Authorities
	{
		get
		{
			return authorities;
		}
	}

	public static Func<TlsExtension, CertificateAuthoritiesExtension> Parser
	{
		get
		{
			return parser;
		}
	}

	public bool Equals(CertificateAuthoritiesExtension other)
	{
		return FormatAuthorities().Equals(other.FormatAuthorities());
	}

	public override string ToString()
	{
		return FormatAuthorities();
	}

	public override bool Equals(object obj)
	{
		if (!object.ReferenceEquals(null, obj))
		{
			if (obj is CertificateAuthoritiesExtension)
			{
				return Equals((CertificateAuthoritiesExtension)obj);
			}
			return false;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return ((object)FormatAuthorities()).GetHashCode();
	}

	public static implicit operator TlsExtension(CertificateAuthoritiesExtension authoritiesExtension)
	{
		return authoritiesExtension.ToExtension();
	}

	public static explicit operator CertificateAuthoritiesExtension(TlsExtension @extension)
	{
		return Parse(@extension);
	}

	/// <summary>
	/// Checks the type, then checks the outer length against 5..65535. It then requires an inner
	/// list length of at least 3, one minimal entry, reads the entries through nameReader and
	/// requires the buffer to be fully consumed.
	/// </summary>
	private static CertificateAuthoritiesExtension Parse(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.CertificateAuthorities)
		{
			throw new InvalidCastException();
		}
		Segment<byte> data = extension.Data;
		IStreamBuffer reader = new BinaryBuffer(data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		if (extensionLength < MinPayloadLength)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		if (extensionLength > MaxPayloadLength)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		ushort listLength = reader.ReadUInt16BigEndian();
		if (listLength >= 3 && extensionLength <= 65535)
		{
			Segment<DistinguishedName> names = ByteReaderExtensions.ReadList<DistinguishedName>(reader, nameReader, listLength);
			if (ByteReaderExtensions.IsAtEnd(reader))
			{
				return new CertificateAuthoritiesExtension(names);
			}
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
	}

	/// <summary>
	/// Copies each name's bytes with CloneBytes and sums 2 plus the length for each name; the outer
	/// length is the list length plus 2. Example: names of 10 and 20 bytes give ListLength 34 and
	/// an outer length of 36. No role is passed to TypedExtension here.
	/// </summary>
	public TlsExtension ToExtension()
	{
		AuthorityListBuilder builder = new AuthorityListBuilder();
		if (!HasAuthorities)
		{
			ExceptionHelpers.ThrowInvalidType<CertificateAuthoritiesExtension>();
		}
		IEnumerable<DistinguishedName> authorities = (IEnumerable<DistinguishedName>)Authorities;
		builder.Encoded = Enumerable.ToArray<byte[]>(Enumerable.Select<DistinguishedName, byte[]>(authorities, new Func<DistinguishedName, byte[]>(EncodeName)));
		builder.ListLength = (ushort)Enumerable.Aggregate<byte[], int>((IEnumerable<byte[]>)builder.Encoded, 0, new Func<int, byte[], int>(AddEntryLength));
		builder.ExtensionLength = (ushort)(builder.ListLength + 2);
		return new TypedExtension<CertificateAuthoritiesExtension>(ExtensionType.CertificateAuthorities, this, new Action<BinaryBuffer>(builder.WriteTo), builder.ExtensionLength);
	}

	/// <summary>
	/// Each name has a 16-bit length prefix. A length of zero is refused, and the upper bound
	/// equals the ushort maximum.
	/// </summary>
	private static DistinguishedName ReadName(IStreamBuffer reader)
	{
		ushort length = reader.ReadUInt16BigEndian();
		if (length < MinNameLength)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		if (length > MaxNameLength)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		byte[] bytes = reader.ReadBytes((int)length);
		return new DistinguishedName(bytes);
	}

	/// <summary>
	/// Joins names with ';' through AppendAuthority, so an empty list gives an empty string and
	/// names A and B give "A;B". Equals, GetHashCode and ToString all use this text, so two
	/// extensions whose names print the same compare equal.
	/// </summary>
	private string FormatAuthorities()
	{
		Segment<DistinguishedName> authorities = Authorities;
		return authorities.Aggregate(string.Empty, new Func<string, DistinguishedName, string>(AppendAuthority));
	}

	private static byte[] EncodeName(DistinguishedName name)
	{
		return name.CloneBytes();
	}

	private static int AddEntryLength(int total, byte[] name)
	{
		return total + name.Length + 2;
	}

	private static string AppendAuthority(string text, DistinguishedName name)
	{
		// An empty accumulator marks the first name, which gets no leading separator.
		if (!(text == string.Empty))
		{
			return string.Concat(text, (object)';', name);
		}
		return name.ToString();
	}

	[FieldOnly]
	private static readonly Func<IStreamBuffer, DistinguishedName> nameReader = ReadName;

	[FieldOnly]
	private static readonly Func<TlsExtension, CertificateAuthoritiesExtension> parser = Parse;

	/// <summary>
	/// Holds the encoded names and both lengths computed in ToExtension, and WriteTo writes them in
	/// that order.
	/// </summary>
	private sealed class AuthorityListBuilder
	{
		public byte[][] Encoded;

		public ushort ListLength;

		public ushort ExtensionLength;

		public AuthorityListBuilder()
		{
		}

		public void WriteTo(BinaryBuffer writer)
		{
			AuthorityWriteState state = new AuthorityWriteState();
			state.Owner = this;
			state.Writer = writer;
			state.Writer.WriteUInt16BigEndian(ExtensionLength);
			state.Writer.WriteUInt16BigEndian(ListLength);
			SequenceExtensions.ForEach<byte[]>(Encoded, new Action<byte[]>(state.WriteAuthority));
		}

		internal sealed class AuthorityWriteState
		{
			public AuthorityListBuilder Owner;

			public BinaryBuffer Writer;

			public AuthorityWriteState()
			{
			}

			public void WriteAuthority(byte[] name)
			{
				// Each entry gets a 2-byte big-endian length, which matches the 2 that
				// AddEntryLength adds per name.
				Writer.WriteUInt16BigEndian((ushort)name.Length);
				Writer.WriteBytes(name);
			}
		}
	}
}

/// <summary>
/// Holds one certificate-list entry: either X.509 certificate bytes or raw public key bytes, chosen
/// by Kind, plus the entry's own extensions. The IExtensionCollection members forward to
/// extensionSet.
/// </summary>
internal struct CertificateEntry : IEquatable<CertificateEntry>, IExtensionCollection
{
	public const string EntryTypeName = "CertificateEntry";

	[FieldOnly]
	private ProtocolFlag kind;

	[FieldOnly]
	private Segment<byte> publicKey;

	[FieldOnly]
	private Segment<byte> certificate;

	[FieldOnly]
	private Segment<TlsExtension> extensions;

	[FieldOnly]
	private IExtensionCollection extensionSet;

	public CertificateEntry(ProtocolFlag kind, Segment<byte> publicKey, Segment<byte> certificate, Segment<TlsExtension> extensions)
	{
		this = default(CertificateEntry);
		// Only X509 and RawPublicKey are accepted, and each requires its own byte segment to be
		// non-null. The other segment is stored as given without a check.
		switch (kind)
		{
			case ProtocolFlag.X509:
				if (certificate.IsNull)
				{
					throw new ArgumentNullException(StringLookup.GetString(51875));
				}
				break;
			case ProtocolFlag.RawPublicKey:
				if (publicKey.IsNull)
				{
					throw new ArgumentNullException(StringLookup.GetString(52058));
				}
				break;
			default:
				throw new ArgumentException(StringLookup.GetString(16862));
		}
		this.kind = kind;
		this.publicKey = publicKey;
		this.certificate = certificate;
		this.extensions = extensions;
		// Lookups by extension type go through this collection, which is built once from the same
		// segment that Extensions returns.
		extensionSet = ExtensionCollection.Create(extensions);
	}

	public ProtocolFlag Kind
	{
		get
		{
			return kind;
		}
	}

	public Segment<byte> PublicKey
	{
		get
		{
			return publicKey;
		}
	}

	public Segment<byte> Certificate
	{
		get
		{
			return certificate;
		}
	}

	/// <summary>
	/// Any kind other than X509 returns PublicKey; the constructor admits only RawPublicKey besides
	/// X509.
	/// </summary>
	public Segment<byte> SelectBytes()
	{
		if (Kind != ProtocolFlag.X509)
		{
			return PublicKey;
		}
		return Certificate;
	}

	public Segment<TlsExtension> Extensions
	{
		get
		{
			return extensions;
		}
	}

	public IExtensionCollection ExtensionSet
	{
		get
		{
			return extensionSet;
		}
	}

	public IEnumerable<TlsExtension> GetExtensions(ExtensionType type)
	{
		return ExtensionSet.GetExtensions(type);
	}

	public int GetExtensionsLength()
	{
		return ExtensionSet.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		return ExtensionSet.HasExtension(type);
	}

	/// <summary>
	/// Compares Kind, both byte segments and the Extensions segment using Segment's Equals.
	/// extensionSet is built from Extensions and is not compared separately.
	/// </summary>
	public bool Equals(CertificateEntry other)
	{
		if (Kind == other.Kind && PublicKey.Equals(other.PublicKey) && Certificate.Equals(other.Certificate))
		{
			return Extensions.Equals(other.Extensions);
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (!object.ReferenceEquals(null, obj))
		{
			if (obj is CertificateEntry)
			{
				return Equals((CertificateEntry)obj);
			}
			return false;
		}
		return false;
	}

	/// <summary>
	/// Starts from the numeric Kind value and folds in the same three segments that Equals checks,
	/// multiplying by 397 before each XOR.
	/// </summary>
	public override int GetHashCode()
	{
		int num = (byte)Kind;
		num = num * 397 ^ PublicKey.GetHashCode();
		num = num * 397 ^ Certificate.GetHashCode();
		return num * 397 ^ Extensions.GetHashCode();
	}

	/// <summary>
	/// Renders the entry through ExtensionWriters into a new IndentedTextWriter and returns that
	/// writer's text.
	/// </summary>
	public override string ToString()
	{
		return ExtensionWriters.WriteCertificateExtensions(this, new IndentedTextWriter()).ToString();
	}
}
