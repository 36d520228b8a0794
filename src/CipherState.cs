/*
 * Supplies the pieces of a handshake and record-protection layer: key exchange over a fixed set of
 * named groups, running transcript hashes, HKDF-based secret derivation, AEAD tag and nonce
 * handling, and a per-direction cipher state that bundles queues, keys and sequence counters.
 * NamedGroupFactory checks a group against its list and wraps a caller's DiffieHellmanHelper in a
 * KeyExchange2, which then owns it. HashServiceFactory maps each cipher suite to a hash algorithm
 * and builds HashService instances that keep every transcript byte and rehash it on each update.
 * RecordProtector forwards EncryptionContext and DecryptionContext values to HKDF expand and
 * extract. ManagedCipherState owns its queues and key set and disposes them, while the wrapper
 * from CreateWrapper only forwards reads. Each disposable class guards its members with a
 * _disposed flag that Dispose sets only after releasing resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.Security.Cryptography;

/// <summary>
/// Keeps the IEncryptTransform twice: the base class receives it, and the _transform field is used
/// directly to copy authentication tags in and out. Keys must go through one of the Initialize
/// overloads. Each overload validates first and then hands the key bytes to the base class's
/// WriteOutput.
/// </summary>
internal class ByteSink : CipherTransformBase, AeadEncryptor2, CbcEncryptor, WriteSettings, ComponentBase, IDisposable
{
    private readonly IEncryptTransform _transform;

    public ByteSink(IEncryptTransform transform) : base(transform)
    {
        _transform = transform;
    }

    public void Initialize(ValidatedKeyBlob blob)
    {
        EnsureNotDisposed();
        // Validation runs before the blob is cast to a byte segment and written, so an invalid
        // blob is checked before any of its bytes reach the output.
        blob.EnsureValid();
        WriteOutput((Segment<byte>)blob);
    }

    public void Initialize(CipherKey key)
    {
        EnsureNotDisposed();
        key.ThrowIfInvalid();
        WriteOutput((Segment<byte>)key);
    }

    public void AttachTag(AuthenticationTag tag)
    {
        EnsureNotDisposed();
        // Only the tag's backing array and start offset are passed. The transform decides how many
        // bytes to read from that position.
        _transform.CopyTag(tag.Tag.Array, tag.Tag.Offset);
    }

    public AuthenticationTag TakeBuffer()
    {
        EnsureNotDisposed();
        // The buffer holds TagSize bytes, and the returned tag reports the same length.
        Segment<byte> buffer = ArrayExtensions.AsSlice<byte>(new byte[(int)TagSize]);
        _transform.CopyTag(buffer.Array, buffer.Offset);
        return new AuthenticationTag(buffer, TagSize);
    }

    /// <summary>
    /// Builds a fresh per-record nonce from the record's sequence number and installs it in the
    /// engine.
    /// </summary>
    public void ApplySequence(ISequencedBase sequenced)
    {
        EnsureNotDisposed();
        // InputBuffer must be reassigned before SetNonce reads it. Otherwise the engine would get
        // the nonce built for the previous sequence number.
        InputBuffer = BlockHelper.BuildBlock(OutputBuffer, InputBuffer, sequenced.SequenceNumber);
        Engine.SetNonce(InputBuffer.ToArray());
    }
}

/// <summary>
/// Supports exactly the eight groups added in InitializeGroups. Create rejects any other group.
/// Dispose empties the list, and every public method throws afterwards.
/// </summary>
internal class NamedGroupFactory : INamedGroupProvider, IDisposable
{
    private const string UnsupportedGroupMessage = "Unsupported named group ('{0}').";
    private List<ExtensionType2> _groups;
    private bool _disposed;

    public NamedGroupFactory()
    {
        InitializeGroups();
        _disposed = false;
    }

    public IKeyExchange Create(ExtensionType2 group, DiffieHellmanHelper helper)
    {
        ThrowIfDisposed();
        // The group check runs before the helper null check. An unsupported group paired with a
        // null helper therefore reports the group error.
        if (!IsSupported(group))
        {
            string format = StringLookup.GetString(58043);
            object[] args = new object[1];
            args[0] = TlsValues.GetNamedGroupDisplayName(group);
            throw new ArgumentException(StringUtilities.Format(format, args));
        }

        if (helper == null) {
            throw new ArgumentNullException(StringLookup.GetString(15854));
        }

        // The returned KeyExchange2 disposes this helper when it is disposed itself, so ownership
        // of the helper passes to it.
        return new KeyExchange2(helper);
    }

    public bool IsSupported(ExtensionType2 group)
    {
        ThrowIfDisposed();

        return _groups.Contains(group);
    }

    public void Dispose()
    {
        if (_disposed)
        return;
        ReleaseResources(true);
        _disposed = true;
    }

    protected void ReleaseResources(bool disposing)
    {
        if (disposing) {
            // Clearing the list means IsSupported could only return false from here on, but
            // ThrowIfDisposed stops calls before they reach it.
            _groups.Clear();
        }
    }

    protected virtual void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }

    /// <summary>
    /// Only membership matters, because IsSupported uses Contains. The insertion order has no
    /// effect.
    /// </summary>
    private void InitializeGroups()
    {
        List<ExtensionType2> groups = new List<ExtensionType2>();
        groups.Add(ExtensionType2.Secp256r1);
        groups.Add(ExtensionType2.Secp384r1);
        groups.Add(ExtensionType2.Secp521r1);
        groups.Add(ExtensionType2.Ffdhe2048);
        groups.Add(ExtensionType2.Ffdhe3072);
        groups.Add(ExtensionType2.Ffdhe4096);
        groups.Add(ExtensionType2.Ffdhe6144);
        groups.Add(ExtensionType2.X25519);
        _groups = groups;
    }
}

/// <summary>
/// Keeps every byte given to Update in a MemoryStream and hashes the whole buffer again on each
/// call. Each returned TranscriptHash therefore covers everything written so far. For example,
/// after updates of 10 and then 5 bytes, the second result is the digest of all 15 bytes. Clone
/// copies those bytes into an independent instance.
/// </summary>
internal class HashService : HandshakeWriter, IDisposable
{
    /// <summary>
    /// Static and shared by all instances. After the static constructor runs, it resolves the
    /// digest of empty input per algorithm through the memoizing wrapper.
    /// </summary>
    private static readonly Func<HashingAlgorithmId, TranscriptHash> _emptyHash;
    private readonly HashingAlgorithmId _algorithm;
    private bool _disposed;
    [FieldOnly]
    private TranscriptHash _currentHash;
    private HashComputer2 _hashComputer;
    private MemoryStream _buffer;

    static HashService()
    {
        _emptyHash = new Func<HashingAlgorithmId, TranscriptHash>(ComputeEmptyHash);
        // The raw delegate is replaced by the wrapper that MemoizeConcurrent returns, and every
        // later lookup goes through that wrapper.
        _emptyHash = DelegateExtensions.MemoizeConcurrent<TranscriptHash, HashingAlgorithmId>(_emptyHash);
    }

    public HashService(HashingAlgorithmId algorithm, HashComputer2 computer)
    {
        if (computer == null) {
            throw new ArgumentNullException(StringLookup.GetString(58202));
        }

        _algorithm = algorithm;
        HashComputer = computer;
        BufferStream = new MemoryStream();
        // Starting from the empty-input digest means TranscriptHash has a valid value before any
        // Update.
        _currentHash = _emptyHash.Invoke(algorithm);
        _disposed = false;
    }

    /// <summary>
    /// Used only by Clone. The new instance takes the copied stream as its own buffer and creates
    /// its own HashComputer2. HashComputer and BufferStream are assigned before ComputeCurrent
    /// runs, because it reads both. An empty copy takes the cached empty digest instead of hashing.
    /// </summary>
    private HashService(HashingAlgorithmId algorithm, MemoryStream buffer)
    {
        _algorithm = algorithm;
        HashComputer = new HashComputer2(algorithm);
        BufferStream = buffer;
        _disposed = false;
        _currentHash = buffer.Length > 0 ? ComputeCurrent() : _emptyHash.Invoke(algorithm);
    }

    private HashComputer2 HashComputer
    {
        get
        {
            return _hashComputer;
        }

        set
        {
            _hashComputer = value;
        }
    }

    private MemoryStream BufferStream
    {
        get
        {
            return _buffer;
        }

        set
        {
            _buffer = value;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        return;
        Dispose(true);
        _disposed = true;
    }

    /// <summary>
    /// Empty input returns the current hash unchanged and writes nothing. Non-empty input is
    /// appended from the copied segment, and then the whole buffer is rehashed.
    /// </summary>
    public virtual TranscriptHash Update(Segment<byte> data)
    {
        ThrowIfDisposed();
        Segment<byte> chunk = data.Copy();
        if (data.IsEmpty)
        {
            return _currentHash;
        }

        BufferStream.Write(chunk.Array, chunk.Offset, chunk.Count);
        _currentHash = ComputeCurrent();
        return _currentHash;
    }

    /// <summary>
    /// Independent of the bytes written so far: it is the cached digest of zero bytes for this
    /// instance's algorithm.
    /// </summary>
    public TranscriptHash EmptyHash
    {
        get
        {
            ThrowIfDisposed();
            return _emptyHash.Invoke(HashAlgorithm);
        }
    }

    /// <summary>
    /// CopyTo reads from the current position, so the source is rewound to 0 first. Its original
    /// position is then restored, so later writes to the source land exactly where they would have
    /// without the clone.
    /// </summary>
    public HandshakeWriter Clone()
    {
        ThrowIfDisposed();
        MemoryStream copy = new MemoryStream();
        long position = BufferStream.Position;
        BufferStream.Position = 0;
        BufferStream.CopyTo(copy);
        BufferStream.Position = position;
        return new HashService(HashAlgorithm, copy);
    }

    public virtual TranscriptHash TranscriptHash
    {
        get
        {
            ThrowIfDisposed();
            return _currentHash;
        }
    }

    public HashingAlgorithmId HashAlgorithm
    {
        get
        {
            ThrowIfDisposed();
            return _algorithm;
        }
    }

    public NonNegativeCount HashLength
    {
        get
        {
            ThrowIfDisposed();
            // The length is taken from the hash computer, not from the algorithm id.
            return HashDigestExtensions.ToHashDigest(HashComputer);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) {
            // Disposes both the transcript buffer and the hash computer. This instance owns both,
            // including a computer passed in through the public constructor.
            BufferStream.Dispose();
            HashComputer.Dispose();
        }
    }

    protected void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }

    /// <summary>
    /// Uses a temporary computer that the using block disposes. Because of the memoized wrapper,
    /// this runs for each algorithm looked up, not for each instance.
    /// </summary>
    private static TranscriptHash ComputeEmptyHash(HashingAlgorithmId algorithm)
    {
        using (HashComputer2 computer = new HashComputer2(algorithm))
            return new TranscriptHash((Segment<byte>)computer.ComputeHash(TlsConstants.EmptyBytes), algorithm);
    }

    private TranscriptHash ComputeCurrent()
    {
        // GetBuffer returns the stream's whole backing array, which can be longer than the data
        // written. The hash is therefore limited to the first Length bytes.
        byte[] buffer = BufferStream.GetBuffer();
        byte[] hash = HashComputer.ComputeHashCore(buffer, 0, (int)BufferStream.Length);
        return new TranscriptHash((Segment<byte>)hash, HashAlgorithm);
    }
}

/// <summary>
/// Holds two tables keyed by the same five cipher suites. Four of them map to SHA256 and one,
/// Aes256GcmSha384, maps to SHA384. CreateWriter and IsSupported consult the factory table, and
/// GetHashAlgorithm consults the algorithm table.
/// </summary>
internal class HashServiceFactory : HashResolver, IDisposable
{
    private const string UnsupportedCipherSuiteMessage = "Could not create Hash service. Unsupported cipher suite {0}.";
    private readonly Dictionary<SignatureScheme, Func<HandshakeWriter>> _factories;
    private readonly Dictionary<SignatureScheme, HashingAlgorithmId> _algorithms;
    private bool _disposed;

    public HashServiceFactory()
    {
        Dictionary<SignatureScheme, Func<HandshakeWriter>> factories = new Dictionary<SignatureScheme, Func<HandshakeWriter>>();
        // Each lambda builds a new HashService with its own computer on every call, so callers
        // never share transcript state.
        factories.Add(SignatureScheme.Aes128Ccm8Sha256, () => CreateService(HashingAlgorithmId.SHA256));
        factories.Add(SignatureScheme.Aes128CcmSha256, () => CreateService(HashingAlgorithmId.SHA256));
        factories.Add(SignatureScheme.Aes128GcmSha256, () => CreateService(HashingAlgorithmId.SHA256));
        factories.Add(SignatureScheme.Aes256GcmSha384, () => CreateService(HashingAlgorithmId.SHA384));
        factories.Add(SignatureScheme.ChaCha20Poly1305Sha256, () => CreateService(HashingAlgorithmId.SHA256));
        _factories = factories;
        Dictionary<SignatureScheme, HashingAlgorithmId> algorithms = new Dictionary<SignatureScheme, HashingAlgorithmId>();
        algorithms.Add(SignatureScheme.Aes128Ccm8Sha256, HashingAlgorithmId.SHA256);
        algorithms.Add(SignatureScheme.Aes128CcmSha256, HashingAlgorithmId.SHA256);
        algorithms.Add(SignatureScheme.Aes128GcmSha256, HashingAlgorithmId.SHA256);
        algorithms.Add(SignatureScheme.Aes256GcmSha384, HashingAlgorithmId.SHA384);
        algorithms.Add(SignatureScheme.ChaCha20Poly1305Sha256, HashingAlgorithmId.SHA256);
        _algorithms = algorithms;
        _disposed = false;
    }

    public HandshakeWriter CreateWriter(SignatureScheme suite)
    {
        ThrowIfDisposed();
        Func<HandshakeWriter> factory;
        bool found = _factories.TryGetValue(suite, out factory);
        if (!found)
        {
            string format = StringLookup.GetString(58188);
            object[] args = new object[1];
            args[0] = suite;
            // An unknown suite is reported as an AlertException rather than an argument error.
            throw new AlertException(StringUtilities.Format(format, args));
        }

        return factory.Invoke();
    }

    /// <summary>
    /// Skips the suite table entirely and accepts any algorithm id, creating a new computer for
    /// each call.
    /// </summary>
    public HandshakeWriter CreateWriter(HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        return new HashService(algorithm, new HashComputer2(algorithm));
    }

    public bool IsSupported(SignatureScheme suite)
    {
        ThrowIfDisposed();

        return _factories.ContainsKey(suite);
    }

    public HashComputer2 CreateHashComputer(HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        return CreateComputer(algorithm);
    }

    public HashingAlgorithmId GetHashAlgorithm(SignatureScheme suite)
    {
        ThrowIfDisposed();

        // The dictionary indexer throws KeyNotFoundException for a suite that is not in the table,
        // instead of the AlertException that CreateWriter raises.
        return _algorithms[suite];
    }

    public void Dispose()
    {
        if (_disposed)
        return;
        ReleaseResources(true);
        _disposed = true;
    }

    protected void ReleaseResources(bool disposing)
    {
        if (disposing) {
            // Only the factory table is cleared. After disposal, ThrowIfDisposed blocks every
            // public method anyway.
            _factories.Clear();
        }
    }

    protected virtual void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }

    private static HandshakeWriter CreateService(HashingAlgorithmId algorithm)
    {
        HashComputer2 computer = CreateComputer(algorithm);
        return new HashService(algorithm, computer);
    }

    private static HashComputer2 CreateComputer(HashingAlgorithmId algorithm)
    {
        HashComputer2 computer = new HashComputer2(algorithm);
        return computer;
    }
}

/// <summary>
/// A constructed value has HasValue true. The default value has HasValue false and Value 0.
/// Equality and hashing compare only Value, so default(NonNegativeCount) equals new
/// NonNegativeCount(0).
/// </summary>
internal struct NonNegativeCount : IEquatable<NonNegativeCount>
{
    private bool _hasValue;
    private int _value;
    public NonNegativeCount(int value)
    {
        // A struct constructor must have every field assigned before it calls the property setters
        // on this. Assigning default does that, zeroing both fields first.
        this = default(NonNegativeCount);
        if (value < 0)
        {
            // Negative input throws before HasValue is set, so no half-built value escapes. Zero
            // is accepted.
            throw new ArgumentException(StringLookup.GetString(26928));
        }

        Value = value;
        HasValue = true;
    }

    public bool HasValue
    {
        get
        {
            return _hasValue;
        }

        private set
        {
            _hasValue = value;
        }
    }

    public int Value
    {
        get
        {
            return _value;
        }

        private set
        {
            _value = value;
        }
    }

    public static implicit operator int(NonNegativeCount count)
    =>count.Value;

    public bool Equals(NonNegativeCount other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        return ReferenceEquals(null, obj) ?false :obj is NonNegativeCount && Equals((NonNegativeCount)obj);
    }

    public override int GetHashCode()
    {
        return Value;
    }

    /// <summary>
    /// This is the only member that tells a default value apart from a constructed one.
    /// </summary>
    public void ThrowIfNoValue()
    {
        if (!HasValue) {
            ExceptionHelpers.ThrowInvalidType<NonNegativeCount>();
        }
    }

    public static bool operator ==(NonNegativeCount left, NonNegativeCount right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(NonNegativeCount left, NonNegativeCount right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        string format = StringLookup.GetString(58127);
        object[] args = new object[1];
        args[0] = Value;
        return StringUtilities.Format(format, args);
    }
}

/// <summary>
/// The constructor accepts only values of 1 or more. A default value still holds 0, which the
/// constructor itself would reject, and equality compares Value alone.
/// </summary>
internal struct PositiveCount : IEquatable<PositiveCount>
{
    private int _value;
    public PositiveCount(int value)
    {
        this = default(PositiveCount);
        if (value <= 0)
            throw new ArgumentOutOfRangeException(StringLookup.GetString(58116));

        Value = value;
    }

    public int Value
    {
        get
        {
            return _value;
        }

        private set
        {
            _value = value;
        }
    }

    public static implicit operator int(PositiveCount count)
    =>count.Value;

    public bool Equals(PositiveCount other)
    {
        return Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        return ReferenceEquals(null, obj) ?false :obj is PositiveCount && Equals((PositiveCount)obj);
    }

    public override int GetHashCode()
    {
        return Value;
    }

    public static bool operator ==(PositiveCount left, PositiveCount right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(PositiveCount left, PositiveCount right)
    {
        return !left.Equals(right);
    }
}

/// <summary>
/// Owns the DiffieHellmanHelper it receives and disposes it in Dispose. Each Decrypt call creates a
/// short-lived KeyAgreement from the peer's key bytes and disposes it once the key material is
/// derived.
/// </summary>
internal class KeyExchange2 : IKeyExchange, IDisposable
{
    private readonly DiffieHellmanHelper _helper;
    private bool _disposed;
    public KeyExchange2(DiffieHellmanHelper helper)
    {
        if (helper == null) {
            throw new ArgumentNullException(StringLookup.GetString(58168));
        }

        _helper = helper;
        _disposed = false;
    }

    public DiffieHellmanHelper Helper
    {
        get
        {
            ThrowIfDisposed();
            return _helper;
        }
    }

    public Secret Decrypt(Segment<byte> peerKey, HashRequest request)
    {
        ThrowIfDisposed();
        using (KeyAgreement agreement = Helper.CreateDigestKey(peerKey.ToArray()))
        {
            // The derived bytes are wrapped in a Secret before the using block disposes the
            // agreement.
            return new Secret((Segment<byte>)agreement.DeriveKeyMaterial(request));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        return;
        // The Helper getter runs while _disposed is still false. If the flag were set first, the
        // getter's ThrowIfDisposed would throw and the helper would never be disposed.
        DiffieHellmanHelper helper = Helper;
        if (helper != null)
            helper.Dispose();
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
}

/// <summary>
/// Keeps no state apart from the disposed flag. Each call passes the context's fields straight to
/// the HKDF helpers.
/// </summary>
internal class RecordProtector : IRecordProtector, IDisposable
{
    private bool _disposed;
    public RecordProtector()
    {
        _disposed = false;
    }

    public Secret DeriveSecret(EncryptionContext context)
    {
        ThrowIfDisposed();
        // Expands using the transcript hash from the context, whereas ExpandLabel uses the
        // explicit Context bytes and requested Length.
        return HkdfLabelExpander.ExpandLabelFromTranscript(context.Secret, context.Label, context.Hash, context.HashComputer);
    }

    public Secret ExpandLabel(EncryptionContext context)
    {
        ThrowIfDisposed();
        return HkdfLabelExpander.ExpandLabelCore(context.Secret, context.Label, context.Context, context.Length, context.HashComputer);
    }

    public PseudoRandomKey Extract(DecryptionContext context)
    {
        // The closure object carries the context so that its Transform method can reach the
        // context's HashComputer when HKDF calls back into it.
        TransformState transform = new TransformState();
        transform.state = context;
        ThrowIfDisposed();
        // The length is converted to int, giving a non-negative value. Extract uses Transform as
        // its keyed HMAC.
        return Hkdf.Extract((Segment<byte>)transform.state.Salt, transform.state.KeyMaterial, (int)transform.state.Length, new Func<Segment<byte>, Segment<byte>, Segment<byte>>(transform.Transform));
    }

    public void Dispose()
    {
        if (_disposed)
        return;
        _disposed = true;
    }

    protected void ReleaseResources(bool disposing)
    {
    }

    protected virtual void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }

    private sealed class TransformState
    {
        public DecryptionContext state;

        public TransformState()
        {
        }

        /// <summary>
        /// Switches the shared computer from the context to HMAC mode and rekeys it on every call.
        /// The computer stays in that mode with the last key after Extract returns.
        /// </summary>
        public Segment<byte> Transform(Segment<byte> key, Segment<byte> data)
        {
            HashComputer2 computer = state.HashComputer;
            computer.State = ChannelMode.Hmac;
            computer.SetKey(key.ToArray());
            return (Segment<byte>)computer.ComputeHash(data.ToArray());
        }
    }
}

/// <summary>
/// Holds the inputs for one label expansion. The transcript-hash constructor stores the hash twice:
/// once as Context, through a cast, and once as Hash. The other constructor leaves Hash at its
/// default value.
/// </summary>
internal class EncryptionContext
{
    public const int DefaultSequence = 0;
    [FieldOnly]
    private TranscriptHash _hash;
    [FieldOnly]
    private Secret _secret;
    [FieldOnly]
    private ProtocolLabel _label;
    [FieldOnly]
    private ValidatedBytes _context;
    private int _length;
    private HashComputer2 _hashComputer;
    /// <summary>
    /// The length must be zero or more. Negative values throw before any field is set.
    /// </summary>
    public EncryptionContext(Secret secret, ProtocolLabel label, ValidatedBytes context, int length, HashComputer2 hashComputer)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(58145));
        }

        _secret = secret;
        _label = label;
        _context = context;
        Length = length;
        HashComputer = hashComputer;
    }

    /// <summary>
    /// This form stores the transcript hash as the context and sets the length to 0. The hash is
    /// validated only after the main constructor has run.
    /// </summary>
    public EncryptionContext(Secret secret, ProtocolLabel label, TranscriptHash hash, HashComputer2 hashComputer) : this(secret, label, (ValidatedBytes)hash, 0, hashComputer)
    {
        hash.Validate();
        _hash = hash;
    }

    public Secret Secret
    {
        get
        {
            return _secret;
        }
    }

    public ProtocolLabel Label
    {
        get
        {
            return _label;
        }
    }

    public ValidatedBytes Context
    {
        get
        {
            return _context;
        }
    }

    public int Length
    {
        get
        {
            return _length;
        }

        private set
        {
            _length = value;
        }
    }

    public HashComputer2 HashComputer
    {
        get
        {
            return _hashComputer;
        }

        private set
        {
            _hashComputer = value;
        }
    }

    public TranscriptHash Hash
    {
        get
        {
            return _hash;
        }
    }
}

/// <summary>
/// Holds the inputs for one HKDF extract. The constructor does no validation, and Length can still
/// be a default NonNegativeCount with HasValue false.
/// </summary>
internal class DecryptionContext
{
    private PreBaseSecret _salt;
    private InputKeyMaterial _keyMaterial;
    private NonNegativeCount _length;
    private HashComputer2 _hashComputer;
    public DecryptionContext(PreBaseSecret salt, InputKeyMaterial keyMaterial, NonNegativeCount length, HashComputer2 hashComputer)
    {
        Salt = salt;
        KeyMaterial = keyMaterial;
        Length = length;
        HashComputer = hashComputer;
    }

    public PreBaseSecret Salt
    {
        get
        {
            return _salt;
        }

        private set
        {
            _salt = value;
        }
    }

    public InputKeyMaterial KeyMaterial
    {
        get
        {
            return _keyMaterial;
        }

        private set
        {
            _keyMaterial = value;
        }
    }

    public NonNegativeCount Length
    {
        get
        {
            return _length;
        }

        private set
        {
            _length = value;
        }
    }

    public HashComputer2 HashComputer
    {
        get
        {
            return _hashComputer;
        }

        private set
        {
            _hashComputer = value;
        }
    }
}

/// <summary>
/// Describes one direction's protection state, with primary and optional secondary queues, key
/// material, sequence counters and suite details. Unwrap returns the state that owns these
/// resources.
/// </summary>
internal abstract class CipherState : IDisposable
{
    public abstract Option<WriteSettings> OutputQueue
    {
        get;
    }

    public abstract Option<IPayloadHandler> InputQueue
    {
        get;
    }

    public abstract Option<WriteSettings> SecondaryOutputQueue
    {
        get;
    }

    public abstract Option<IPayloadHandler> SecondaryInputQueue
    {
        get;
    }

    public abstract bool HasOutput
    {
        get;
    }

    public abstract bool HasInput
    {
        get;
    }

    public abstract ItemKey Direction
    {
        get;
    }

    public abstract HashingAlgorithmId HashAlgorithm
    {
        get;
    }

    public abstract SignatureScheme CipherSuite
    {
        get;
    }

    public abstract SequenceCounters Buffer
    {
        get;
    }

    public abstract KeySet Resource
    {
        get;
    }

    public abstract EntryState Context
    {
        get;
    }

    public abstract void Dispose();

    public abstract CipherState Unwrap();

    protected CipherState()
    {
    }
}

/// <summary>
/// Owns every queue that is present and the KeySet, and Dispose releases them all. The queue,
/// direction and hash-algorithm getters throw after disposal. CipherSuite, Buffer, Resource and
/// Context do not check the flag.
/// </summary>
internal sealed class ManagedCipherState : CipherState
{
    private readonly SignatureScheme _cipherSuite;
    private readonly Option<IPayloadHandler> _inputQueue;
    private readonly Option<WriteSettings> _outputQueue;
    private readonly EntryState _context;
    private readonly HashingAlgorithmId _hashAlgorithm;
    private readonly Option<IPayloadHandler> _secondaryInputQueue;
    private readonly Option<WriteSettings> _secondaryOutputQueue;
    private readonly SequenceCounters _buffer;
    private readonly ItemKey _direction;
    private bool _disposed;
    private readonly KeySet _resource;
    /// <summary>
    /// The short form leaves both secondary queues empty.
    /// </summary>
    public ManagedCipherState(EntryState context, ItemKey direction, Option<WriteSettings> outputQueue, Option<IPayloadHandler> inputQueue, KeySet resource, HashingAlgorithmId hashAlgorithm, SignatureScheme cipherSuite) : this(context, direction, outputQueue, inputQueue, Option<WriteSettings>.Empty, Option<IPayloadHandler>.Empty, resource, hashAlgorithm, cipherSuite)
    {
    }

    public ManagedCipherState(EntryState context, ItemKey direction, Option<WriteSettings> outputQueue, Option<IPayloadHandler> inputQueue, Option<WriteSettings> secondaryOutputQueue, Option<IPayloadHandler> secondaryInputQueue, KeySet resource, HashingAlgorithmId hashAlgorithm, SignatureScheme cipherSuite)
    {
        if (resource == null) {
            throw new ArgumentNullException(StringLookup.GetString(58330));
        }

        // A direction value of zero is rejected.
        if (direction == 0)
        {
            throw new ArgumentException(StringLookup.GetString(16862));
        }

        _context = context;
        _direction = direction;
        _outputQueue = outputQueue;
        _secondaryOutputQueue = secondaryOutputQueue;
        _inputQueue = inputQueue;
        _secondaryInputQueue = secondaryInputQueue;
        _resource = resource;
        _hashAlgorithm = hashAlgorithm;
        _cipherSuite = cipherSuite;
        // Every state starts with its own new SequenceCounters, so counters are never shared
        // between states.
        _buffer = new SequenceCounters();
        _disposed = false;
    }

    public override Option<WriteSettings> OutputQueue
    {
        get
        {
            ThrowIfDisposed();
            return _outputQueue;
        }
    }

    public override Option<IPayloadHandler> InputQueue
    {
        get
        {
            ThrowIfDisposed();
            return _inputQueue;
        }
    }

    public override Option<WriteSettings> SecondaryOutputQueue
    {
        get
        {
            ThrowIfDisposed();
            return _secondaryOutputQueue;
        }
    }

    public override Option<IPayloadHandler> SecondaryInputQueue
    {
        get
        {
            ThrowIfDisposed();
            return _secondaryInputQueue;
        }
    }

    public override bool HasOutput
    {
        get
        {
            ThrowIfDisposed();

            return OutputQueue.IsSome;
        }
    }

    public override bool HasInput
    {
        get
        {
            ThrowIfDisposed();

            return InputQueue.IsSome;
        }
    }

    public override ItemKey Direction
    {
        get
        {
            ThrowIfDisposed();
            return _direction;
        }
    }

    public override HashingAlgorithmId HashAlgorithm
    {
        get
        {
            ThrowIfDisposed();
            return _hashAlgorithm;
        }
    }

    public override SignatureScheme CipherSuite
    {
        get
        {
            return _cipherSuite;
        }
    }

    public override SequenceCounters Buffer
    {
        get
        {
            return _buffer;
        }
    }

    public override KeySet Resource
    {
        get
        {
            return _resource;
        }
    }

    public override EntryState Context
    {
        get
        {
            return _context;
        }
    }

    public override void Dispose()
    {
        if (_disposed)
        return;
        DisposeCore(true);
        _disposed = true;
    }

    public override CipherState Unwrap()
    {
        return this;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }

    private void DisposeCore(bool disposing)
    {
        if (!disposing)
            return;

        // Each optional queue is disposed only if present. The empty branch is a no-op. The key
        // set is disposed unconditionally after the queues.
        _outputQueue.Switch(output => output.Dispose(), () => { });
        _inputQueue.Switch(input => input.Dispose(), () => { });
        _secondaryOutputQueue.Switch(output => output.Dispose(), () => { });
        _secondaryInputQueue.Switch(input => input.Dispose(), () => { });
        _resource.Dispose();
    }

    /// <summary>
    /// Returns a view that reads through to this state but does not own it. Disposing the view
    /// leaves this state and its resources untouched.
    /// </summary>
    internal CipherState CreateWrapper()
    {
        return new CipherStateWrapper(this);
    }

    /// <summary>
    /// Every getter forwards to the inner state, so the inner state's disposed checks still apply.
    /// Unwrap hands back the owning instance.
    /// </summary>
    private class CipherStateWrapper : CipherState
    {
        private readonly CipherState _inner;
        public CipherStateWrapper(CipherState inner)
        {
            _inner = inner;
        }

        public override Option<WriteSettings> OutputQueue
        {
            get
            {
                return _inner.OutputQueue;
            }
        }

        public override Option<IPayloadHandler> InputQueue
        {
            get
            {
                return _inner.InputQueue;
            }
        }

        public override Option<WriteSettings> SecondaryOutputQueue
        {
            get
            {
                return _inner.SecondaryOutputQueue;
            }
        }

        public override Option<IPayloadHandler> SecondaryInputQueue
        {
            get
            {
                return _inner.SecondaryInputQueue;
            }
        }

        public override bool HasOutput
        {
            get
            {
                return _inner.HasOutput;
            }
        }

        public override bool HasInput
        {
            get
            {
                return _inner.HasInput;
            }
        }

        public override ItemKey Direction
        {
            get
            {
                return _inner.Direction;
            }
        }

        public override HashingAlgorithmId HashAlgorithm
        {
            get
            {
                return _inner.HashAlgorithm;
            }
        }

        public override SignatureScheme CipherSuite
        {
            get
            {
                return _inner.CipherSuite;
            }
        }

        public override SequenceCounters Buffer
        {
            get
            {
                return _inner.Buffer;
            }
        }

        public override KeySet Resource
        {
            get
            {
                return _inner.Resource;
            }
        }

        public override EntryState Context
        {
            get
            {
                return _inner.Context;
            }
        }

        /// <summary>
        /// Intentionally empty, because the inner state is the owner and is disposed through its
        /// own reference.
        /// </summary>
        public override void Dispose()
        {
        }

        public override CipherState Unwrap()
        {
            return _inner;
        }
    }
}
