/*
 * Maps each supported cipher suite to nonce, block and tag sizes, a security level and factory
 * delegates that build encrypting and decrypting transforms. Public Create methods validate the
 * key wrapper and pass its raw bytes to protected transform methods. Those methods look the suite
 * up in a factory table and throw AlertException when it is absent. Overloads without parameters
 * first build AeadKeyParameters from the tag and block size tables. The two AES-GCM suites go to
 * the GCM engine factory, and ChaCha20-Poly1305 goes to AeadEncryptor and AeadDecryptor. Dispose
 * empties the factory tables and makes later calls throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
internal class AeadCipherSuiteProvider : CipherSuiteBase, IAeadCipherLookup, IAeadCipherFactory, IAeadCipherCreator, IAeadCipherProvider, IAeadCipherSource, System.IDisposable
{
    private const string UnsupportedAeadMessage = "Unsupported AEAD in the CipherSuite: {0}";
    /// <summary>
    /// The six tables are filled once in the constructor with the same three suite keys; nothing
    /// adds to them later.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, ByteCount> tagSizes;
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, KeyBytes> blockSizes;
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>> decryptorFactories;
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>> encryptorFactories;
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, PositiveCount> nonceSizes;
    private readonly System.Collections.Generic.Dictionary<SignatureScheme, OptionalLength> securityLevels;
    /// <summary>
    /// Set only by Dispose and read by ThrowIfDisposed.
    /// </summary>
    private bool disposed;
    public AeadCipherSuiteProvider()
    {
        // Every suite maps to a 12-byte nonce size; the ChaCha20 entry uses a separate
        // PositiveCount with the same value.
        PositiveCount nonceSize = new PositiveCount(12);
        KeyBytes blockSize;
        ByteCount tagSize;
        System.Collections.Generic.Dictionary<SignatureScheme, PositiveCount> nonces = new System.Collections.Generic.Dictionary<SignatureScheme, PositiveCount>();
        nonces.Add(SignatureScheme.Aes128GcmSha256, nonceSize);
        nonces.Add(SignatureScheme.Aes256GcmSha384, nonceSize);
        nonces.Add(SignatureScheme.ChaCha20Poly1305Sha256, new PositiveCount(12));
        nonceSizes = nonces;
        // Every suite gets the 16-byte AES block size here; it is passed on as the parameters'
        // BlockSize.
        blockSize = new KeyBytes(16);
        System.Collections.Generic.Dictionary<SignatureScheme, KeyBytes> blocks = new System.Collections.Generic.Dictionary<SignatureScheme, KeyBytes>();
        blocks.Add(SignatureScheme.Aes128GcmSha256, blockSize);
        blocks.Add(SignatureScheme.Aes256GcmSha384, blockSize);
        blocks.Add(SignatureScheme.ChaCha20Poly1305Sha256, new KeyBytes(16));
        blockSizes = blocks;
        // The GCM tag size is 16 bytes for every suite; it is passed on as the parameters'
        // TagSize.
        tagSize = new ByteCount(16);
        System.Collections.Generic.Dictionary<SignatureScheme, ByteCount> tags = new System.Collections.Generic.Dictionary<SignatureScheme, ByteCount>();
        tags.Add(SignatureScheme.Aes128GcmSha256, tagSize);
        tags.Add(SignatureScheme.Aes256GcmSha384, tagSize);
        tags.Add(SignatureScheme.ChaCha20Poly1305Sha256, new ByteCount(16));
        tagSizes = tags;
        // Only GetSecurityLevel reads this table. Like the size tables, it stays filled after
        // Dispose, but every getter checks disposal first.
        System.Collections.Generic.Dictionary<SignatureScheme, OptionalLength> levels = new System.Collections.Generic.Dictionary<SignatureScheme, OptionalLength>();
        levels.Add(SignatureScheme.Aes128GcmSha256, new OptionalLength(128));
        levels.Add(SignatureScheme.Aes256GcmSha384, new OptionalLength(256));
        levels.Add(SignatureScheme.ChaCha20Poly1305Sha256, new OptionalLength(256));
        securityLevels = levels;
        // The AES-GCM suites share CreateEngineEncryptor, and ChaCha20-Poly1305 uses
        // CreateStreamEncryptor. IsSupported and GetSupportedSuites both read this table's keys,
        // so it decides which suites count as supported.
        System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>> encryptors = new System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>>();
        encryptors.Add(SignatureScheme.Aes128GcmSha256, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>(CreateEngineEncryptor));
        encryptors.Add(SignatureScheme.Aes256GcmSha384, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>(CreateEngineEncryptor));
        encryptors.Add(SignatureScheme.ChaCha20Poly1305Sha256, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink>(CreateStreamEncryptor));
        encryptorFactories = encryptors;
        // The decryptor table mirrors the encryptor table with the same keys, so a suite can be
        // created in both directions or in neither.
        System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>> decryptors = new System.Collections.Generic.Dictionary<SignatureScheme, System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>>();
        decryptors.Add(SignatureScheme.Aes128GcmSha256, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>(CreateEngineDecryptor));
        decryptors.Add(SignatureScheme.Aes256GcmSha384, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>(CreateEngineDecryptor));
        decryptors.Add(SignatureScheme.ChaCha20Poly1305Sha256, new System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform>(CreateStreamDecryptor));
        decryptorFactories = decryptors;
        disposed = false;
    }
    public virtual OptionalLength GetSecurityLevel(SignatureScheme suite)
    {
        ThrowIfDisposed();
        OptionalLength level;
        // For an unknown suite, TryGetValue leaves level at its type's default, so the caller gets
        // a default value rather than an exception; the other size getters behave the same way.
        securityLevels.TryGetValue(suite, out level);
        return level;
    }
    public virtual bool IsSupported(SignatureScheme suite)
    {
        ThrowIfDisposed();
        // Only the encryptor table is consulted; after Dispose this line is never reached because
        // ThrowIfDisposed throws first.
        return encryptorFactories.ContainsKey(suite);
    }
    public virtual PositiveCount GetNonceSize(SignatureScheme suite)
    {
        ThrowIfDisposed();
        PositiveCount size;
        nonceSizes.TryGetValue(suite, out size);
        return size;
    }
    public virtual ByteCount GetTagSize(SignatureScheme suite)
    {
        ThrowIfDisposed();
        ByteCount length;
        tagSizes.TryGetValue(suite, out length);
        return length;
    }
    public virtual Segment<SignatureScheme> GetSupportedSuites()
    {
        ThrowIfDisposed();
        // The keys go into a new array, so changes to that array don't reach the table.
        return (Segment<SignatureScheme>)encryptorFactories.Keys.ToArray();
    }
    public virtual KeyBytes GetBlockSize(SignatureScheme suite)
    {
        ThrowIfDisposed();
        KeyBytes length;
        blockSizes.TryGetValue(suite, out length);
        return length;
    }
    public void Dispose()
    {
        // A second Dispose returns here, so disposing twice neither throws nor clears again.
        if (disposed)
        {
            return;
        }
        // Only the two factory tables are emptied; the size and level tables remain, but
        // ThrowIfDisposed guards their getters.
        ClearCaches(true);
        disposed = true;
    }
    public AeadEncryptor2 CreateAeadEncryptor(SignatureScheme suite, ValidatedKeyMaterial key, AeadKeyParameters parameters)
    {
        ThrowIfDisposed();
        key.EnsureValid();
        // Both encryptor kinds reach the same CreateCbcTransform. This overload differs from
        // CreateCbcEncryptor only in taking a ValidatedKeyMaterial, checked with EnsureValid, and
        // passing its KeyBytes.
        return CreateCbcTransform(suite, key.KeyBytes, parameters);
    }
    public AeadEncryptor2 CreateAeadEncryptor(SignatureScheme suite, ValidatedKeyMaterial key)
    {
        ThrowIfDisposed();
        key.EnsureValid();
        // Without explicit parameters, CreateDefaultTransform takes the values from the tag and
        // block size tables.
        return CreateDefaultTransform(suite, key.KeyBytes);
    }
    public CbcEncryptor CreateCbcEncryptor(SignatureScheme suite, MacKey key, AeadKeyParameters parameters)
    {
        ThrowIfDisposed();
        key.ThrowIfInvalid();
        return CreateCbcTransform(suite, key.Data, parameters);
    }
    public CbcEncryptor CreateCbcEncryptor(SignatureScheme suite, MacKey key)
    {
        ThrowIfDisposed();
        key.ThrowIfInvalid();
        return CreateDefaultTransform(suite, key.Data);
    }
    public AeadDecryptor2 CreateAeadDecryptor(SignatureScheme suite, ValidatedKeyMaterial key, AeadKeyParameters parameters)
    {
        ThrowIfDisposed();
        key.EnsureValid();
        return CreateAeadTransform(suite, key.KeyBytes, parameters);
    }
    public AeadDecryptor2 CreateAeadDecryptor(SignatureScheme suite, ValidatedKeyMaterial key)
    {
        // This overload has no disposal check of its own; it still throws after Dispose because
        // the two-argument CreateAeadTransform calls ThrowIfDisposed, after the key check has run.
        key.EnsureValid();
        return CreateAeadTransform(suite, key.KeyBytes);
    }
    public CbcDecryptor CreateCbcDecryptor(SignatureScheme suite, MacKey key, AeadKeyParameters parameters)
    {
        ThrowIfDisposed();
        key.ThrowIfInvalid();
        return CreateAeadTransform(suite, key.Data, parameters);
    }
    public CbcDecryptor CreateCbcDecryptor(SignatureScheme suite, MacKey key)
    {
        ThrowIfDisposed();
        key.ThrowIfInvalid();
        return CreateAeadTransform(suite, key.Data);
    }
    protected virtual ByteSink CreateCbcTransform(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, ByteSink> factory;
        // The lookup fails for an unknown suite, or for any suite once Dispose has cleared this
        // table. It then throws AlertException with the suite formatted into the message.
        if (!encryptorFactories.TryGetValue(suite, out factory))
        {
            string format = StringLookup.GetString(59317);
            object[] args = new object[1];
            args[0] = suite;
            throw new AlertException(StringUtilities.Format(format, args));
        }
        // The factory gets the suite and parameters as well as the key; the stream factories
        // ignore both.
        return factory(suite, key, parameters);
    }
    protected ByteSink CreateDefaultTransform(SignatureScheme suite, Segment<byte> key)
    {
        // CreateParameters goes through GetTagSize and GetBlockSize, which check disposal, so this
        // path throws after Dispose even without a check of its own.
        AeadKeyParameters parameters = CreateParameters(suite);
        return CreateCbcTransform(suite, key, parameters);
    }
    protected virtual CipherTransform CreateAeadTransform(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        System.Func<SignatureScheme, Segment<byte>, AeadKeyParameters, CipherTransform> factory;
        // Same lookup and failure as CreateCbcTransform, but against the decryptor table.
        if (!decryptorFactories.TryGetValue(suite, out factory))
        {
            string format = StringLookup.GetString(59317);
            object[] args = new object[1];
            args[0] = suite;
            throw new AlertException(StringUtilities.Format(format, args));
        }
        return factory(suite, key, parameters);
    }
    protected virtual CipherTransform CreateAeadTransform(SignatureScheme suite, Segment<byte> key)
    {
        ThrowIfDisposed();
        AeadKeyParameters parameters = CreateParameters(suite);
        return CreateAeadTransform(suite, key, parameters);
    }
    protected void ClearCaches(bool disposing)
    {
        // Only a call with true clears anything; with false the method does nothing.
        if (disposing)
        {
            encryptorFactories.Clear();
            decryptorFactories.Clear();
        }
    }
    protected virtual void ThrowIfDisposed()
    {
        if (disposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
    private AeadKeyParameters CreateParameters(SignatureScheme suite)
    {
        // For Aes128GcmSha256 this gives TagSize 16 and BlockSize 16. An unknown suite gets
        // default values here and then fails the factory lookup.
        ByteCount tagSize = GetTagSize(suite);
        KeyBytes blockSize = GetBlockSize(suite);
        // The tag size goes first because the constructor stores its first argument as TagSize and
        // its second as BlockSize.
        AeadKeyParameters parameters = new AeadKeyParameters(tagSize, blockSize);
        return parameters;
    }
    private static CipherTransform CreateEngineDecryptor(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        // The GCM engine receives the block and tag sizes from the parameters, so values passed by
        // a caller take the place of the table values.
        IDecryptTransform transform = CipherEngineFactory.CreateGcmDecryptor(key.ToArray(), parameters.BlockSize, parameters.TagSize);
        return new CipherTransform(transform);
    }
    private static ByteSink CreateEngineEncryptor(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        IEncryptTransform transform = CipherEngineFactory.CreateGcmEncryptor(key.ToArray(), parameters.BlockSize, parameters.TagSize);
        return new ByteSink(transform);
    }
    private static ByteSink CreateStreamEncryptor(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        // The stream path uses only the key; the suite and the parameters, including any custom
        // tag size, have no effect.
        AeadEncryptor transform = new AeadEncryptor(key.ToArray());
        return new ByteSink(transform);
    }
    private CipherTransform CreateStreamDecryptor(SignatureScheme suite, Segment<byte> key, AeadKeyParameters parameters)
    {
        AeadDecryptor transform = new AeadDecryptor(key.ToArray());
        return new CipherTransform(transform);
    }
}
