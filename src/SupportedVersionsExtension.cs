using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Implements <see cref="ExtensionType.SupportedVersions"/> handshake extension.
/// </summary>
/// <remarks>
/// Defined in <a href="https://tools.ietf.org/html/rfc8446#section-4.2.1">RFC 8446 section 4.2.1</a>.
/// May appear in ClientHello and ServerHello handshake messages.
/// </remarks>
internal struct SupportedVersionsExtension
	: IEquatable<SupportedVersionsExtension>
{
	/// <summary>
	/// Value corresponding to the length of a single protocol version.
	/// </summary>
	private const int ProtocolVersionLength = 2;

	/// <summary>
	/// Maximal length of the serialized extension.
	/// </summary>
	private const int MaximalProtocolVersionsLength = 254;

	/// <summary>
	/// Message type in which this extension appears.
	/// </summary>
	[FieldOnly]
	private RecordType messageType;

	/// <summary>
	/// Advertised TLS versions.
	/// </summary>
	[FieldOnly]
	private Segment<NamedGroup> versions;

	/// <summary>
	/// Selected TLS version.
	/// </summary>
	[FieldOnly]
	private NamedGroup singleVersion;

	/// <summary>
	/// Is this representation a list of versions (ClientHello)?
	/// </summary>
	[FieldOnly]
	private bool isVersionList;

	/// <summary>
	/// Is this representation a single selected version (ServerHello)?
	/// </summary>
	[FieldOnly]
	private bool isSingleVersion;

	/// <summary>
	/// Does this extension hold any content?
	/// </summary>
	[FieldOnly]
	private bool hasContent;

	/// <summary>
	/// Creates new TLS versions for use in ClientHello messages.
	/// </summary>
	/// <param name="protocolVersions">Supported TLS versions.</param>
	/// <param name="messageType">The message type in which this extension appears.</param>
	public SupportedVersionsExtension(Segment<NamedGroup> protocolVersions, RecordType messageType)
		: this()
	{
		// A default segment is rejected here, but an empty one passes and serializes as a
		// zero-length list.
		if (protocolVersions.IsNull)
			throw new ArgumentNullException("protocolVersions");

		// Both flags are set explicitly so that exactly one of IsVersionList and IsSingleVersion
		// is true for any constructed value.
		this.messageType = messageType;
		versions = protocolVersions;
		hasContent = true;
		isSingleVersion = false;
		isVersionList = true;
	}

	/// <summary>
	/// Creates new TLS versions for use in ServerHello messages.
	/// </summary>
	/// <param name="selectedProtocolVersion">Selected TLS version.</param>
	/// <param name="messageType">The message type in which this extension appears.</param>
	public SupportedVersionsExtension(NamedGroup selectedProtocolVersion, RecordType messageType)
		: this()
	{
		// No argument check is needed here because the version is a plain value and cannot be
		// default.
		this.messageType = messageType;
		singleVersion = selectedProtocolVersion;
		hasContent = true;
		isSingleVersion = true;
		isVersionList = false;
	}

	/// <summary>
	/// Advertised TLS versions.
	/// </summary>
	public Segment<NamedGroup> Versions
	{
		get { return versions; }
	}

	/// <summary>
	/// Selected TLS version.
	/// </summary>
	public NamedGroup SingleVersion
	{
		get { return singleVersion; }
	}

	/// <summary>
	/// Is this representation a list of versions?
	/// </summary>
	public bool IsVersionList
	{
		get { return isVersionList; }
	}

	/// <summary>
	/// Is this representation a single selected version?
	/// </summary>
	public bool IsSingleVersion
	{
		get { return isSingleVersion; }
	}

	/// <summary>
	/// Does this extension hold any content?
	/// </summary>
	public bool HasContent
	{
		get { return hasContent; }
	}

	/// <summary>
	/// <see cref="Func{T1,T2}"/> to <see cref="SupportedVersionsExtension"/> conversion method.
	/// </summary>
	public static Func<TlsExtension, SupportedVersionsExtension> Parser
	{
		get { return parser; }
	}

	/// <summary>
	/// Casts specified <see cref="SupportedVersionsExtension"/> to <see cref="TlsExtension"/>.
	/// </summary>
	public static implicit operator TlsExtension(SupportedVersionsExtension supportedVersionsExtension)
	{
		return supportedVersionsExtension.ToExtension();
	}

	/// <summary>
	/// Casts specified <see cref="TlsExtension"/> to <see cref="SupportedVersionsExtension"/>.
	/// </summary>
	/// <param name="extension">The <see cref="TlsExtension"/> to cast.</param>
	/// <returns>New instance of <see cref="SupportedVersionsExtension"/> created from <paramref name="extension"/>.</returns>
	public static explicit operator SupportedVersionsExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	/// <summary>
	/// Creates new instance from specified <see cref="TlsExtension"/>.
	/// </summary>
	/// <param name="extension">The <see cref="TlsExtension"/>'s serialization.</param>
	/// <returns>The deserialized <see cref="SupportedVersionsExtension"/>.</returns>
	/// <exception cref="InvalidCastException"><paramref name="extension"/> is not a supported versions extension.</exception>
	private static SupportedVersionsExtension FromExtension(TlsExtension extension)
	{
		// Only the SupportedVersions type is accepted; any other extension fails as a cast rather
		// than as a decode error.
		if (extension.ExtensionType != ExtensionType.SupportedVersions)
			throw new InvalidCastException();

		var streamBuffer = extension.Data;
		var messageType = extension.Flags;
		// The flags carried on the extension choose the wire form: ServerHello holds one version,
		// and every other message type is read as a length-prefixed list.
		switch (messageType)
		{
			// ServerHello
			case RecordType.ServerHello:
				{
					return CreateServerHelloRepresentation(
						streamBuffer: streamBuffer,
						messageType: messageType);
				}
			// ClientHello
			default:
				{
					return CreateClientHelloRepresentation(
						streamBuffer: streamBuffer,
						messageType: messageType);
				}
		}
	}

	/// <summary>
	/// Casts this instance to <see cref="TlsExtension"/>.
	/// </summary>
	/// <returns><see cref="TlsExtension"/> representing this extension instance.</returns>
	public TlsExtension ToExtension()
	{
		// A default struct has HasContent false and neither flag set, so it is refused instead of
		// being serialized as an empty list.
		if (!HasContent)
			ExceptionHelpers.ThrowInvalidType<SupportedVersionsExtension>();

		// The writer is chosen by IsSingleVersion; any value that is not a single version falls
		// through to the list form.
		ushort serializationLength;
		Action<BinaryBuffer> serializer = IsSingleVersion
			? CreateSingleVersionWriter(out serializationLength)
			: CreateVersionListWriter(out serializationLength);

		return new TypedExtension<SupportedVersionsExtension>(ExtensionType.SupportedVersions, this, serializer, messageType, serializationLength);
	}

	#region Comparison

	/// <summary>
	/// Indicates whether the current object is equal to another object of the same type.
	/// </summary>
	/// <returns>
	/// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
	/// </returns>
	/// <param name="other">An object to compare with this object.</param>
	public bool Equals(SupportedVersionsExtension other)
	{
		// Versions is compared even for single-version values, where it is default on both sides
		// and compares equal.
		return Versions.Equals(other.Versions)
			&& SingleVersion == other.SingleVersion
			&& IsVersionList == other.IsVersionList
			&& IsSingleVersion == other.IsSingleVersion
			&& HasContent == other.HasContent;
	}

	/// <summary>
	/// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
	/// </summary>
	/// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
	/// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
			return false;

		return obj is SupportedVersionsExtension && Equals((SupportedVersionsExtension)obj);
	}

	/// <summary>
	/// Returns a hash code for this instance.
	/// </summary>
	/// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
	public override int GetHashCode()
	{
		// 397 is an odd multiplier that spreads the fields before each XOR, so swapped flag values
		// still give different hashes.
		var result = Versions.GetHashCode();
		result = (result * 397) ^ (ushort)SingleVersion;
		result = (result * 397) ^ IsVersionList.GetHashCode();
		result = (result * 397) ^ IsSingleVersion.GetHashCode();
		result = (result * 397) ^ HasContent.GetHashCode();
		return result;
	}

	#endregion

	/// <summary>
	/// Deserializes the ClientHello representation from specified buffer.
	/// </summary>
	/// <param name="streamBuffer">The serialization buffer for this object.</param>
	/// <param name="messageType">The message type in which the extension appears.</param>
	/// <returns>The deserialized <see cref="SupportedVersionsExtension"/>.</returns>
	private static SupportedVersionsExtension CreateClientHelloRepresentation(
		Segment<byte> streamBuffer, RecordType messageType)
	{
		IStreamBuffer valueStream = new BinaryBuffer(streamBuffer);

		// The outer length is bounded to 2..254 before the inner byte length is read.
		var length = valueStream.ReadInt16BigEndian();
		if (length < ProtocolVersionLength || length > MaximalProtocolVersionsLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		// The inner length must be even because each version takes two bytes; an odd count would
		// leave half a version.
		var rawLength = valueStream.ReadByte();
		if (IsOdd(rawLength))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		var protocolVersionsCount = rawLength / ProtocolVersionLength;

		// The array is read with the count from the inner length byte, so an outer length that
		// disagrees surfaces as trailing bytes or a failed read.
		var protocolVersions = ByteReaderExtensions.ReadArray<NamedGroup>(valueStream, versionReader, protocolVersionsCount);

		// Trailing bytes after the list are treated as a decode error rather than ignored.
		if (!ByteReaderExtensions.IsAtEnd(valueStream))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new SupportedVersionsExtension((Segment<NamedGroup>)protocolVersions, messageType);
	}

	/// <summary>
	/// Reads a single protocol version from specified stream.
	/// </summary>
	/// <param name="stream">The source stream.</param>
	/// <returns>The protocol version read.</returns>
	private static NamedGroup ReadVersion(IStreamBuffer stream)
	{
		return (NamedGroup)stream.ReadUInt16BigEndian();
	}

	/// <summary>
	/// Determines whether the <paramref name="value"/> is odd number.
	/// </summary>
	/// <param name="value">The <see cref="byte"/> to check.</param>
	/// <returns><c>true</c> if <paramref name="value"/> represents odd number, <c>false</c> otherwise.</returns>
	private static bool IsOdd(byte value)
	{
		return !((value % 2) == 0);
	}

	/// <summary>
	/// Deserializes the ServerHello representation from specified buffer.
	/// </summary>
	/// <param name="streamBuffer">The serialization buffer for this object.</param>
	/// <param name="messageType">The message type in which the extension appears.</param>
	/// <returns>The deserialized <see cref="SupportedVersionsExtension"/>.</returns>
	private static SupportedVersionsExtension CreateServerHelloRepresentation(
		Segment<byte> streamBuffer, RecordType messageType)
	{
		IStreamBuffer valueStream = new BinaryBuffer(streamBuffer);

		// The same 2..254 bound is applied here as for the list, although only two bytes are read
		// after it.
		var length = valueStream.ReadInt16BigEndian();
		if (length < ProtocolVersionLength || length > MaximalProtocolVersionsLength)
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		// Anything after the selected version is not checked here.
		var selectedProtocolVersion = (NamedGroup)valueStream.ReadUInt16BigEndian();

		return new SupportedVersionsExtension(
			selectedProtocolVersion: selectedProtocolVersion,
			messageType: messageType);
	}

	/// <summary>
	/// Creates the writer of the version list serialization.
	/// </summary>
	/// <param name="length">Length of the serialization.</param>
	/// <returns>The serializing action.</returns>
	private Action<BinaryBuffer> CreateVersionListWriter(out ushort length)
	{
		var versionList = Versions;
		// Example: three versions give versionsLength 6 and encodedLength 7, one length byte plus
		// six version bytes.
		var versionsLength = versionList.Count * ProtocolVersionLength;
		var encodedLength = (ushort)(versionsLength + 1);
		length = encodedLength;

		return buffer =>
		{
			buffer.WriteUInt16BigEndian(encodedLength);
			// The inner length is a single byte, so versionsLength is truncated if the list grows
			// past 255 bytes.
			buffer.WriteByte((byte)versionsLength);

			// Serialize raw items.
			versionList.ForEach(version => buffer.WriteUInt16BigEndian((ushort)version));
		};
	}

	/// <summary>
	/// Creates the writer of the selected version serialization.
	/// </summary>
	/// <param name="length">Length of the serialization.</param>
	/// <returns>The serializing action.</returns>
	private Action<BinaryBuffer> CreateSingleVersionWriter(out ushort length)
	{
		var version = SingleVersion;
		// The single-version form always has a body of exactly two bytes.
		ushort encodedValue = ProtocolVersionLength;
		length = encodedValue;

		return buffer =>
		{
			buffer.WriteUInt16BigEndian(encodedValue);
			buffer.WriteUInt16BigEndian((ushort)version);
		};
	}

	/// <summary>
	/// Cached delegate instances, so Parser returns the same object on every access.
	/// </summary>
	[FieldOnly]
	private static Func<TlsExtension, SupportedVersionsExtension> parser = new Func<TlsExtension, SupportedVersionsExtension>(FromExtension);

	[FieldOnly]
	private static Func<IStreamBuffer, NamedGroup> versionReader = new Func<IStreamBuffer, NamedGroup>(ReadVersion);
}
