/*
 * Holds a table of which TLS 1.3 handshake extensions each handshake message type may carry, plus
 * readers and writers for several message bodies, wrappers for secrets and key material, and the
 * two HKDF steps. Readers take an ExtensionPolicy through their base constructor, and
 * ServerHelloReader checks each parsed extension against it. MessageDispatcher picks a converter
 * by the message's header type. The secret structs check at construction that the byte length
 * matches the hash suite, and their conversions refuse default instances. Hkdf.Extract turns
 * InputKeyMaterial into a PseudoRandomKey, which Expand then stretches into KeyingMaterial of any
 * requested length.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

/// <summary>
/// Answers whether an extension type may appear in a given handshake message type, using one table
/// shared by every instance.
/// </summary>
class ExtensionPolicy {
    /// <summary>
    /// Maps each handshake message type to the extension types it may carry; it is filled once and
    /// never changed afterwards.
    /// </summary>
    private static readonly Dictionary<RecordType, List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>> allowedExtensions;
    /// <summary>
    /// Runs once before first use and builds the whole table in a local before publishing it to the
    /// static field.
    /// </summary>
    static ExtensionPolicy() {
        var policy = new Dictionary<RecordType, List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>>();
        policy.Add(RecordType.ClientHello, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Padding,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PostHandshakeAuth,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithmsCert
        });
        policy.Add(RecordType.ServerHello, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation
        });
        policy.Add(RecordType.EncryptedExtensions, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData
        });
        policy.Add(RecordType.CertificateRequest, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.OidFilters,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithmsCert
        });
        policy.Add(RecordType.Certificate, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest,
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp
        });
        // An empty list means that no known extension type is allowed in this message type.
        policy.Add(RecordType.CertificateVerify, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>());
        policy.Add(RecordType.Finished, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>());
        policy.Add(RecordType.EndOfEarlyData, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>());
        policy.Add(RecordType.NewSessionTicket, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>() {
            Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData
        });
        policy.Add(RecordType.KeyUpdate, new List<Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType>());
        allowedExtensions = policy;
    }

    /// <summary>
    /// Any value the enum does not define passes, whatever the message type; known values must
    /// appear in that type's list. The indexer throws KeyNotFoundException for a message type
    /// missing from the table, and Contains scans the list linearly.
    /// </summary>
    public bool IsAllowed(RecordType messageType, Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        return IsUnknown(extensionType) || allowedExtensions[messageType].Contains(extensionType);
    }

    /// <summary>
    /// Enum.IsDefined is true only for named members, so any numeric value without a name counts as
    /// unknown.
    /// </summary>
    static bool IsUnknown(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        return !Enum.IsDefined(typeof(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType), extensionType);
    }

    /// <summary>
    /// Shorthand that takes the message type from the header.
    /// </summary>
    public bool IsAllowedForHeader(MessageHeader header, Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType) {
        return IsAllowed(header.MessageType, extensionType);
    }
}

/// <summary>
/// Reads a Finished body as raw bytes without parsing it further.
/// </summary>
class RawMessageReader : MessageDeserializer<FinishedMessage> {
    public RawMessageReader(ExtensionPolicy policy) : base(policy) {
    }

    protected override FinishedMessage ReadBody(IStreamBuffer buffer, MessageHeader header) {
        // The whole body, BodyLength bytes, is taken as the verify data, and the length is cast to
        // int for ReadBytes.
        var verifyData = buffer.ReadBytes((int)header.BodyLength);
        return new FinishedMessage(header, (Segment<byte>)verifyData);
    }
}

/// <summary>
/// Writes the verify data back as-is, with no length prefix, because the header already carries the
/// body length.
/// </summary>
class RawMessageWriter : MessageSerializer<FinishedMessage> {
    protected override void WriteBody(BinaryBuffer buffer, FinishedMessage message) {
        ByteWriterExtensions.WriteBuffer(buffer, message.VerifyData);
    }
}

/// <summary>
/// Parses message bodies by handing them to a parser chosen by the header's message type.
/// </summary>
class ParsedMessageReader : MessageDeserializer<HandshakeMessage2> {
    readonly ConcurrentDictionary<RecordType, IBufferFactory> parsers;

    /// <summary>
    /// A null parsers map throws ArgumentNullException; otherwise the map is stored and the
    /// constructor returns before reaching the throw.
    /// </summary>
    public ParsedMessageReader(ConcurrentDictionary<RecordType, IBufferFactory> parsers, ExtensionPolicy policy) : base(policy) {
        if (parsers == null) {
        } else {
            this.parsers = parsers;
            return;
        }
        throw new ArgumentNullException(StringLookup.GetString(53493));
    }

    /// <summary>
    /// The parser is looked up by header.MessageType, and the body is delegated to that parser's
    /// ReadMessage.
    /// </summary>
    protected override HandshakeMessage2 ReadBody(IStreamBuffer buffer, MessageHeader header) {
        IBufferFactory parser;
        parsers.TryGetValue(header.MessageType, out parser);
        return parser.ReadMessage(buffer, header);
    }
}

/// <summary>
/// Serializes any handshake message by forwarding it to the converter registered for its message
/// type.
/// </summary>
class MessageDispatcher : IBufferConverter {
    readonly ConcurrentDictionary<RecordType, IBufferConverter> converters;

    public MessageDispatcher(ConcurrentDictionary<RecordType, IBufferConverter> converters) {
        this.converters = converters;
    }

    /// <summary>
    /// Null messages throw ArgumentNullException, and messages whose IsEmpty is true throw
    /// ArgumentException; both checks run before the lookup.
    /// </summary>
    public Segment<byte> Serialize(HandshakeMessage2 message) {
        if (message == null) {
            throw new ArgumentNullException(StringLookup.GetString(53479));
        }
        if (message.IsEmpty) {
            throw new ArgumentException(StringLookup.GetString(11992));
        }
        IBufferConverter converter;
        var messageType = message.Header.MessageType;
        converters.TryGetValue(messageType, out converter);
        return converter.Serialize(message);
    }
}

/// <summary>
/// Reads a body made of a single byte and casts it to CompressionMode as the message's update
/// request.
/// </summary>
class SingleValueReader : MessageDeserializer<KeyUpdateMessage> {
    public SingleValueReader(ExtensionPolicy policy) : base(policy) {
    }

    protected override KeyUpdateMessage ReadBody(IStreamBuffer buffer, MessageHeader header) {
        // Only one byte is consumed, and any further body bytes are left in the buffer.
        var updateRequest = (CompressionMode)buffer.ReadByte();
        return new KeyUpdateMessage(header, updateRequest);
    }
}

/// <summary>
/// Mirrors SingleValueReader and writes the update request as exactly one byte.
/// </summary>
class SingleValueWriter : MessageSerializer<KeyUpdateMessage> {
    protected override void WriteBody(BinaryBuffer buffer, KeyUpdateMessage message) {
        buffer.WriteByte((byte)message.UpdateRequest);
    }
}

/// <summary>
/// Parses a NewSessionTicket body field by field, in wire order.
/// </summary>
class NewSessionTicketReader : MessageDeserializer<NewSessionTicketMessage> {
    public NewSessionTicketReader(ExtensionPolicy policy) : base(policy) {
    }

    /// <summary>
    /// Layout is a 4-byte lifetime, a 4-byte age add, a 1-byte nonce length with the nonce, a
    /// 2-byte ticket length with the ticket, then the extensions. All integers are big-endian. A
    /// nonce length of 0 yields an empty nonce.
    /// </summary>
    protected override NewSessionTicketMessage ReadBody(IStreamBuffer buffer, MessageHeader header) {
        var ticketLifetime = buffer.ReadUInt32BigEndian();
        var ticketAgeAdd = buffer.ReadUInt32BigEndian();
        var nonceLength = buffer.ReadByte();

        var nonce = ByteReaderExtensions.ReadBytes(buffer, nonceLength);
        var ticketLength = buffer.ReadUInt16BigEndian();
        var ticket = ByteReaderExtensions.ReadBytes(buffer, ticketLength);

        var extensions = ReadExtensions(buffer, header);

        return new NewSessionTicketMessage(header, ticketLifetime, ticketAgeAdd, nonce, ticket, extensions);
    }
}

/// <summary>
/// Writes fields in the same order and widths that NewSessionTicketReader expects, so the two
/// round-trip.
/// </summary>
class NewSessionTicketWriter : MessageSerializer<NewSessionTicketMessage> {
    protected override void WriteBody(BinaryBuffer buffer, NewSessionTicketMessage message) {
        buffer.WriteUInt32BigEndian(message.TicketLifetime);
        buffer.WriteUInt32BigEndian(message.TicketAgeAdd);
        // The byte cast keeps only the low 8 bits, so the nonce must be at most 255 bytes for the
        // prefix to match the bytes written after it.
        buffer.WriteByte((byte)message.TicketNonce.Count);
        ByteWriterExtensions.WriteBuffer(buffer, message.TicketNonce);
        // In the same way, the ticket must be at most 65535 bytes to fit the 16-bit length prefix.
        buffer.WriteUInt16BigEndian((ushort)message.Ticket.Count);
        ByteWriterExtensions.WriteBuffer(buffer, message.Ticket);
        WriteExtensions(buffer, message);
    }
}

/// <summary>
/// Parses a ServerHello body and then checks its extensions against the policy.
/// </summary>
class ServerHelloReader : MessageDeserializer<ServerHelloMessage> {
    public ServerHelloReader(ExtensionPolicy policy) : base(policy) {
    }

    /// <summary>
    /// Layout is a 2-byte version, a 32-byte random, a 1-byte session id length with the id, a
    /// 2-byte cipher suite, a 1-byte compression method and the extensions. The 2-byte version is
    /// kept as the NamedGroup value stored in the message's legacy version.
    /// </summary>
    protected override ServerHelloMessage ReadBody(IStreamBuffer buffer, MessageHeader header) {
        var version = buffer.ReadUInt16BigEndian();
        var legacyVersion = (NamedGroup)version;
        var random = buffer.ReadBytes(32);
        var sessionIdLength = buffer.ReadByte();
        var sessionId = ByteReaderExtensions.ReadBytes(buffer, sessionIdLength);
        var cipherSuite = buffer.ReadUInt16BigEndian();
        var compressionMethod = buffer.ReadByte();
        var extensions = ReadExtensions(buffer, header);
        var message = new ServerHelloMessage(header, legacyVersion, (Segment<byte>)random, sessionId, compressionMethod, cipherSuite, extensions);
        // When NeedsSupportedVersions is true the message is returned at once, and its extensions
        // skip the check below.
        if (message.NeedsSupportedVersions()) {
            return message;
        }
        // Each extension is checked in order against the policy's list for the header's message
        // type, which is ServerHello here.
        using (var enumerator = message.Extensions.GetEnumerator()) {
            while (enumerator.MoveNext()) {
                var extensionType = enumerator.Current.ExtensionType;
                if (!Context.IsAllowedForHeader(header, extensionType)) {
                    // The first disallowed extension throws Tls13IllegalParameterException, with
                    // its type formatted into the message.
                    throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55203), new object[] { extensionType }));
                }
            }
        }
        return message;
    }
}

/// <summary>
/// Writes the fields in the order ServerHelloReader reads them. The random is written without a
/// length prefix, so it must already be 32 bytes.
/// </summary>
class ServerHelloWriter : MessageSerializer<ServerHelloMessage> {
    protected override void WriteBody(BinaryBuffer buffer, ServerHelloMessage message) {
        buffer.WriteUInt16BigEndian((ushort)message.LegacyVersion);
        ByteWriterExtensions.WriteBuffer(buffer, message.Random);
        // The session id length goes out as one byte, so ids longer than 255 bytes would not
        // round-trip.
        buffer.WriteByte((byte)message.SessionId.Count);
        ByteWriterExtensions.WriteBuffer(buffer, message.SessionId);
        buffer.WriteUInt16BigEndian(message.CipherSuite);
        buffer.WriteByte(message.CompressionMethod);
        WriteExtensions(buffer, message);
    }
}

/// <summary>
/// Wraps a pseudo-random key together with the hash suite it belongs to. A default instance has
/// isValid false, and each of its conversions throws.
/// </summary>
struct BaseSecret : IEquatable<BaseSecret> {
    public BaseSecret(PseudoRandomKey key, NonNegativeCount hashSuite) {
        key.Validate();
        hashSuite.ThrowIfNoValue();
        // The key's byte count must equal hashSuite read as an int; for example, a hashSuite of 32
        // with a 48-byte key throws ArgumentException.
        if (key.Key.Count != (int)hashSuite) {
            throw new ArgumentException(StringLookup.GetString(53406));
        }
        secretKey = key;
        this.hashSuite = hashSuite;
        // Set only here, so IsValid tells a constructed value apart from default(BaseSecret).
        isValid = true;
    }

    public bool IsValid {
        get {
            return isValid;
        }
    }

    /// <summary>
    /// Called by every implicit conversion below, so a default value can never be converted
    /// silently.
    /// </summary>
    public void EnsureValid() {
        if (!IsValid) {
            ExceptionHelpers.ThrowInvalidType<BaseSecret>();
        }
    }

    public Segment<byte> Bytes {
        get {
            return secretKey.Key;
        }
    }

    public NonNegativeCount HashSuite {
        get {
            return hashSuite;
        }
    }

    [FieldOnly]
    private PseudoRandomKey secretKey;
    [FieldOnly]
    private NonNegativeCount hashSuite;
    [FieldOnly]
    private bool isValid;

    /// <summary>
    /// isValid is not compared, so equality depends only on the key and the hash suite.
    /// </summary>
    public bool Equals(BaseSecret other) {
        return secretKey.Equals(other.secretKey) && hashSuite.Equals(other.hashSuite);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        return obj is BaseSecret && Equals((BaseSecret)obj);
    }

    public override int GetHashCode() {
        // Since * binds tighter than ^, this computes (key hash * 397) ^ suite hash, and it leaves
        // out isValid just as Equals does.
        return secretKey.GetHashCode() * 397 ^ hashSuite.GetHashCode();
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(53399), new object[] { hashSuite, secretKey });
    }

    public static implicit operator PseudoRandomKey(BaseSecret baseSecret) {
        baseSecret.EnsureValid();
        return baseSecret.secretKey;
    }

    public static implicit operator Segment<byte>(BaseSecret baseSecret) {
        baseSecret.EnsureValid();
        return baseSecret.Bytes;
    }

    /// <summary>
    /// The explicit cast from PseudoRandomKey to Secret is defined outside this struct; this
    /// conversion only adds the validity check.
    /// </summary>
    public static implicit operator Secret(BaseSecret baseSecret) {
        baseSecret.EnsureValid();
        return (Secret)baseSecret.secretKey;
    }
}

/// <summary>
/// Same pattern as BaseSecret, but it wraps a Secret, whose byte count must equal hashSuite.
/// </summary>
struct BinderSecret : IEquatable<BinderSecret> {
    public BinderSecret(Secret secret, NonNegativeCount hashSuite) {
        secret.Validate();
        hashSuite.ThrowIfNoValue();
        if (secret.Bytes.Count != (int)hashSuite) {
            throw new ArgumentException(StringLookup.GetString(53406));
        }
        this.secret = secret;
        this.hashSuite = hashSuite;
        isValid = true;
    }

    public bool IsValid {
        get {
            return isValid;
        }
    }

    public void EnsureValid() {
        if (!IsValid) {
            ExceptionHelpers.ThrowInvalidType<BinderSecret>();
        }
    }

    public Segment<byte> Bytes {
        get {
            return secret.Bytes;
        }
    }

    public NonNegativeCount HashSuite {
        get {
            return hashSuite;
        }
    }

    [FieldOnly]
    private Secret secret;
    [FieldOnly]
    private NonNegativeCount hashSuite;
    [FieldOnly]
    private bool isValid;

    public bool Equals(BinderSecret other) {
        return secret.Equals(other.secret) && hashSuite.Equals(other.hashSuite);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        return obj is BinderSecret && Equals((BinderSecret)obj);
    }

    public override int GetHashCode() {
        return secret.GetHashCode() * 397 ^ hashSuite.GetHashCode();
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(53413), new object[] { hashSuite, secret });
    }

    /// <summary>
    /// Both conversions call EnsureValid first, so converting a default instance throws.
    /// </summary>
    public static implicit operator Secret(BinderSecret binderSecret) {
        binderSecret.EnsureValid();
        return binderSecret.secret;
    }

    public static implicit operator Segment<byte>(BinderSecret binderSecret) {
        binderSecret.EnsureValid();
        return binderSecret.Bytes;
    }
}

/// <summary>
/// Same shape as BinderSecret: a length-checked Secret tied to a hash suite, with guarded
/// conversions.
/// </summary>
struct ClientSecret : IEquatable<ClientSecret> {
    public ClientSecret(Secret secret, NonNegativeCount hashSuite) {
        secret.Validate();
        hashSuite.ThrowIfNoValue();
        // For a hashSuite of 48, only a 48-byte secret gets past this check.
        if (secret.Bytes.Count != (int)hashSuite) {
            throw new ArgumentException(StringLookup.GetString(53406));
        }
        this.secret = secret;
        this.hashSuite = hashSuite;
        isValid = true;
    }

    public bool IsValid {
        get {
            return isValid;
        }
    }

    public void EnsureValid() {
        if (!IsValid) {
            ExceptionHelpers.ThrowInvalidType<ClientSecret>();
        }
    }

    public Segment<byte> Bytes {
        get {
            return secret.Bytes;
        }
    }

    public NonNegativeCount HashSuite {
        get {
            return hashSuite;
        }
    }

    [FieldOnly]
    private Secret secret;
    [FieldOnly]
    private NonNegativeCount hashSuite;
    [FieldOnly]
    private bool isValid;

    public bool Equals(ClientSecret other) {
        return secret.Equals(other.secret) && hashSuite.Equals(other.hashSuite);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        return obj is ClientSecret && Equals((ClientSecret)obj);
    }

    public override int GetHashCode() {
        return secret.GetHashCode() * 397 ^ hashSuite.GetHashCode();
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(53617), new object[] { hashSuite, secret });
    }

    public static implicit operator Secret(ClientSecret clientSecret) {
        clientSecret.EnsureValid();
        return clientSecret.secret;
    }

    public static implicit operator Segment<byte>(ClientSecret clientSecret) {
        clientSecret.EnsureValid();
        return clientSecret.Bytes;
    }
}

/// <summary>
/// Wraps a byte segment with no content check. IsValid is true only when the constructor ran, and
/// it is false for default(ValidatedBytes).
/// </summary>
struct ValidatedBytes : IEquatable<ValidatedBytes> {
    public ValidatedBytes(Segment<byte> bytes) {
        this = new ValidatedBytes();
        this.bytes = bytes;
        isValid = true;
    }

    public bool IsValid {
        get {
            return isValid;
        }
    }

    public Segment<byte> Bytes {
        get {
            return bytes;
        }
    }

    [FieldOnly]
    private Segment<byte> bytes;
    [FieldOnly]
    private bool isValid;

    /// <summary>
    /// Equality and hashing use only the bytes, so a default instance and a constructed one over an
    /// equal segment compare equal.
    /// </summary>
    public bool Equals(ValidatedBytes other) {
        return Bytes.Equals(other.Bytes);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        return obj is ValidatedBytes && Equals((ValidatedBytes)obj);
    }

    public override int GetHashCode() {
        return Bytes.GetHashCode();
    }

    /// <summary>
    /// This is the only member that looks at IsValid, and it throws for a default instance.
    /// </summary>
    public static implicit operator Segment<byte>(ValidatedBytes validatedBytes) {
        if (!validatedBytes.IsValid) {
            ExceptionHelpers.ThrowInvalidType<ValidatedBytes>();
        }
        return validatedBytes.Bytes;
    }
}

/// <summary>
/// The two HKDF steps over a caller-supplied keyed hash, which is called with the key first and the
/// data second.
/// </summary>
class Hkdf {
    /// <summary>
    /// outputLen must be positive, the key material must not be a null segment, and hashAlgo must
    /// not be null; each check throws its own exception.
    /// </summary>
    public static PseudoRandomKey Extract(Segment<byte> salt, InputKeyMaterial inputKeyMaterial, int outputLen, Func<Segment<byte>, Segment<byte>, Segment<byte>> hashAlgo) {
        if (outputLen <= 0) {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(53565));
        }
        Segment<byte> keyMaterial = inputKeyMaterial.KeyMaterial;
        if (keyMaterial.IsNull) {
            throw new ArgumentException(StringLookup.GetString(53549));
        }
        if (hashAlgo == null) {
            throw new ArgumentNullException(StringLookup.GetString(53545));
        }
        // A null salt is replaced with outputLen zero bytes. A non-null salt is used as given,
        // even when it is empty.
        Segment<byte> actualSalt = salt.IsNull ? (Segment<byte>)new byte[outputLen] : salt;
        var key = hashAlgo(actualSalt, (Segment<byte>)inputKeyMaterial);
        return new PseudoRandomKey(key);
    }

    /// <summary>
    /// Produces outputLen bytes by chaining hash blocks keyed with prk. prk must be non-null and at
    /// least hashLen bytes long, and both lengths must be positive.
    /// </summary>
    public static KeyingMaterial Expand(PseudoRandomKey prk, Segment<byte> info, int hashLen, int outputLen, Func<Segment<byte>, Segment<byte>, Segment<byte>> hashAlgo) {
        if (prk.Key.IsNull) {
            throw new ArgumentException(StringLookup.GetString(23397));
        }
        if (outputLen <= 0) {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(53536));
        }
        if (hashAlgo == null) {
            throw new ArgumentNullException(StringLookup.GetString(53545));
        }
        if (hashLen <= 0) {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(53707));
        }
        if (prk.Key.Count < hashLen) {
            throw new ArgumentException(StringLookup.GetString(23397));
        }
        // A null info becomes the empty byte array, so the blocks hold only the previous output
        // and the counter.
        Segment<byte> actualInfo = info.IsNull ? (Segment<byte>)TlsConstants.EmptyBytes : info;
        Segment<byte> output = ArrayExtensions.AsSlice(new byte[outputLen]);
        // The first block has no previous output, so it is just info followed by the counter byte
        // 1.
        Segment<byte> previous = ArrayExtensions.AsSlice(new byte[0]);
        var remaining = outputLen;
        // Each pass hashes previous, then info, then the counter byte. With outputLen 40, hashLen
        // 32 and a 10-byte info, pass 1 hashes 11 bytes and keeps 32, leaving 8. Pass 2 hashes 43
        // bytes and keeps 8, leaving 0.
        for (var counter = 1; remaining > 0; counter++) {
            var blockLength = previous.Count + info.Count + 1;
            Segment<byte> block = ArrayExtensions.AsSlice(new byte[blockLength]);
            previous.CopyTo(block);
            Segment<byte> infoPart = block.Slice(previous.Count);
            actualInfo.CopyTo(infoPart);
            // The counter is cast to byte, so it counts 1, 2, 3 and so on within a single byte.
            block[blockLength - 1] = (byte)counter;
            // hashAlgo must return at least take bytes, or the Slice on the next line cannot
            // succeed.
            previous = hashAlgo(prk.Key, block);
            // Every block but the last keeps hashLen bytes, and the last keeps only what is still
            // needed.
            var take = Math.Min(remaining, hashLen);
            previous = previous.Slice(0, take);
            // output is then advanced past the bytes just written, so the next block lands right
            // after them.
            previous.CopyTo(output);
            output = output.Slice(take);
            remaining -= previous.Count;
        }
        // The result is built from output's backing array instead of the advanced slice, which by
        // now is empty.
        return new KeyingMaterial(ArrayExtensions.AsSlice(output.Array));
    }
}

/// <summary>
/// Holds the key material that Hkdf.Extract takes. A null segment is refused when it is built.
/// </summary>
struct InputKeyMaterial : IEquatable<InputKeyMaterial> {
    public InputKeyMaterial(Segment<byte> keyMaterial) {
        this = new InputKeyMaterial();
        // The null check runs after the struct is reset, so a rejected input leaves nothing
        // half-assigned.
        if (keyMaterial.IsNull) {
            throw new ArgumentNullException(StringLookup.GetString(23397));
        }
        this.keyMaterial = keyMaterial;
        isValid = true;
    }

    public bool IsValid {
        get {
            return isValid;
        }
    }

    public Segment<byte> KeyMaterial {
        get {
            return keyMaterial;
        }
    }

    [FieldOnly]
    private bool isValid;
    [FieldOnly]
    private Segment<byte> keyMaterial;

    public bool Equals(InputKeyMaterial other) {
        return KeyMaterial.Equals(other.KeyMaterial);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
            return false;
        }
        return obj is InputKeyMaterial && Equals((InputKeyMaterial)obj);
    }

    public override int GetHashCode() {
        return KeyMaterial.GetHashCode();
    }

    /// <summary>
    /// This conversion does not check IsValid, so a default instance converts to its default, null
    /// segment.
    /// </summary>
    public static implicit operator Segment<byte>(InputKeyMaterial ikm) {
        return ikm.KeyMaterial;
    }
}
