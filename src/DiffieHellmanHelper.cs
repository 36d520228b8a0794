/*
 * Wraps one asymmetric key object behind a single API for importing, generating, exporting,
 * signing, verifying, encrypting, decrypting and deriving shared secrets. The key lives in `_key`.
 * Each import or generate call first releases the current key through `ReleaseKey`, then builds a
 * new one through a key factory looked up by algorithm name, or from a direct conversion.
 * Operations probe the key for optional capability interfaces (signer, cipher, exporter, blob
 * provider, converter) and throw `CryptographicException` when the needed one is absent. RSA
 * signatures pass through `NormalizeSignature` so their length matches the key's byte length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

public class DiffieHellmanHelper : IDisposable
{
    /// <summary>
    /// The wrapped key. It is null before any import or generation, after disposal, and after a
    /// replacement attempt whose factory threw.
    /// </summary>
    private IKeyAlgorithm _key;
    /// <summary>
    /// Decides whether `ReleaseKey` disposes `_key`. It is false only when `FromAlgorithm` was told
    /// it does not own the caller's algorithm.
    /// </summary>
    private bool _ownsKey;
    private bool _disposed;
    /// <summary>
    /// Set on every import, generation and wrap. When true, `ExportPrivateKeyInfo` refuses to
    /// export.
    /// </summary>
    private bool _isPublicKey;
    /// <summary>
    /// Passed to `KeyProvider.LoadKeyByFormat` on every factory lookup. Set it before importing or
    /// generating for it to take effect.
    /// </summary>
    private PrivateKeyFormat2 _keyResolver;

    /// <summary>
    /// Registers on the static `KeyProvider`, so the resolver is not tied to any one instance.
    /// </summary>
    public static void ConfigureProvider(Func<string, object> resolver)
    {
        KeyProvider.RegisterResolver(resolver);
    }

    /// <summary>
    /// Returns 0 when no key is held, which also makes `GetKeyLength` return 0.
    /// </summary>
    public int KeySize
    {
        get
        {
            IKeyAlgorithm key = _key;
            if (key == null)
                return 0;
            return key.KeySize;
        }
    }

    /// <summary>
    /// Rounds the bit size up to whole bytes. For example, 2047 bits gives (2047+7)/8 = 256, and
    /// 2048 bits also gives 256.
    /// </summary>
    private int GetKeyLength()
    {
        return (KeySize + 7) / 8;
    }

    /// <summary>
    /// With no key this returns the cast value -1, which matches no named algorithm, so
    /// `NormalizeSignature` leaves signatures untouched.
    /// </summary>
    public AsymmetricKeyAlgorithmId Algorithm
    {
        get
        {
            IKeyAlgorithm key = _key;
            if (key == null)
                return (AsymmetricKeyAlgorithmId)(-1);
            return key.AlgorithmId;
        }
    }

    internal string AlgorithmOid
    {
        get
        {
            IKeyAlgorithm key = _key;
            if (key == null)
                return null;
            return key.Name;
        }
    }

    public bool IsPublicKey
    {
        get { return _isPublicKey; }
    }

    internal PrivateKeyFormat2 KeyResolver
    {
        get { return _keyResolver; }
        set { _keyResolver = value; }
    }

    /// <summary>
    /// Returns null when the key cannot export, rather than throwing.
    /// </summary>
    public CspParameters ToCspParameters()
    {
        IKeyExporter exporter = _key as IKeyExporter;
        if (exporter != null)
            return exporter.GetCspParameters();
        return null;
    }

    public DiffieHellmanHelper()
    {
    }

    internal DiffieHellmanHelper(IKeyAlgorithm key, bool isPublicKey, bool unused)
    {
        _key = key;
        _ownsKey = true;
        _isPublicKey = isPublicKey;
    }

    /// <summary>
    /// Disposes the key only when this instance owns it and it is disposable. It always clears both
    /// the reference and the ownership flag, so a second call does nothing.
    /// </summary>
    private void ReleaseKey()
    {
        if (_key != null && _ownsKey)
        {
            IDisposable disposable = _key as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
        _ownsKey = false;
        _key = null;
    }

    /// <summary>
    /// Repeated calls are ignored. After the first call, every operation that goes through
    /// `EnsureUsable` throws `ObjectDisposedException`.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        ReleaseKey();
        _disposed = true;
    }

    /// <summary>
    /// Import and generation pass false because they replace the key. Key-consuming operations pass
    /// true and fail when no key is held.
    /// </summary>
    private void EnsureUsable(bool requireKey)
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);
        if (requireKey && _key == null)
            throw new CryptographicException(StringLookup.GetString(89822));
    }

    /// <summary>
    /// Uses the algorithm directly when it already implements `IKeyAlgorithm`, and otherwise wraps
    /// it in an adapter. The ownership flag goes to both the adapter and the helper, so with false
    /// the caller keeps responsibility for disposing the algorithm.
    /// </summary>
    public static DiffieHellmanHelper FromAlgorithm(AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
    {
        if (algorithm == null)
            throw new ArgumentNullException(StringLookup.GetString(8559));

        IKeyAlgorithm key = algorithm as IKeyAlgorithm;
        if (key == null)
            key = AsymmetricKeyAdapter.CreateRequired(algorithm, ownsAlgorithm);

        DiffieHellmanHelper helper = new DiffieHellmanHelper();
        helper._key = key;
        helper._ownsKey = ownsAlgorithm;
        helper._isPublicKey = FeatureFlags2.IsPublicOnly(algorithm);
        return helper;
    }

    /// <summary>
    /// Converts the provider's `NotSupportedException` for an unknown algorithm name into a
    /// `CryptographicException` that includes that name, keeping the original as the inner
    /// exception.
    /// </summary>
    private IKeyFactory GetKeyFactory(string algorithmName)
    {
        try
        {
            return KeyProvider.LoadKeyByFormat(algorithmName, KeyResolver);
        }
        catch (NotSupportedException ex)
        {
            throw new CryptographicException(StringLookup.GetString(89855) + algorithmName + StringLookup.GetString(16496), ex);
        }
    }

    /// <summary>
    /// Combines the key's name with the optional hash algorithm. When the hash is null, choosing
    /// the identifier is left to `AlgorithmNames`.
    /// </summary>
    internal AlgorithmIdentifier GetAlgorithmIdentifier(SignatureHashAlgorithm? hashAlgorithm)
    {
        EnsureUsable(true);
        string name = _key.Name;
        return AlgorithmNames.GetSignatureAlgorithmIdentifier(name, hashAlgorithm);
    }

    public PublicKeyInfo ExportPublicKeyInfo()
    {
        EnsureUsable(true);
        IKeyExporter exporter = _key as IKeyExporter;
        if (exporter == null)
            throw new CryptographicException(StringLookup.GetString(97264));
        return exporter.ExportPublicKey();
    }

    /// <summary>
    /// Prefers the key's native blob when the key offers one, and otherwise takes the bytes out of
    /// the exported `PublicKeyInfo`.
    /// </summary>
    internal byte[] ExportPublicKeyData()
    {
        EnsureUsable(true);
        IKeyBlobProvider provider = _key as IKeyBlobProvider;
        if (provider != null)
            return provider.GetKeyBlob();
        return ExportPublicKeyInfo().GetKeyBytes();
    }

    public PrivateKeyInfo ExportPrivateKeyInfo()
    {
        EnsureUsable(true);
        // This check runs before the capability probe, so a public-only key fails here even if it
        // could export.
        if (_isPublicKey)
            throw new CryptographicException(StringLookup.GetString(89755));
        IKeyExporter exporter = _key as IKeyExporter;
        if (exporter == null)
            throw new CryptographicException(StringLookup.GetString(97264));
        return exporter.GetPrivateKeyInfo(true);
    }

    public void ImportPublicKeyInfo(PublicKeyInfo publicKey)
    {
        EnsureUsable(false);
        // The old key is released before the factory lookup. If the lookup or creation throws, the
        // helper is left holding no key.
        ReleaseKey();
        string algorithmName = publicKey.GetSignatureAlgorithmName();
        IKeyFactory factory = GetKeyFactory(algorithmName);
        _key = factory.CreatePublicKey(publicKey);
        _ownsKey = true;
        _isPublicKey = true;
    }

    public void ImportPrivateKeyInfo(PrivateKeyInfo privateKey)
    {
        EnsureUsable(false);
        // Same order as the public import: release first, then a factory lookup that may throw and
        // leave `_key` null.
        ReleaseKey();
        string algorithmName = privateKey.GetSignatureAlgorithmName();
        IKeyFactory factory = GetKeyFactory(algorithmName);
        _key = factory.CreatePrivateKey(privateKey);
        _ownsKey = true;
        _isPublicKey = false;
    }

    public void ImportRsa(RSAParameters parameters)
    {
        // Chooses the private import whenever the parameters carry private material, so one call
        // handles both kinds.
        if (FeatureFlags2.HasRsaPrivateKey(parameters))
        {
            ImportPrivateKeyInfo(new PrivateKeyInfo(parameters));
            return;
        }
        ImportPublicKeyInfo(new PublicKeyInfo(parameters));
    }

    public void ImportDsa(DSAParameters parameters)
    {
        if (FeatureFlags2.HasDsaPrivateKey(parameters))
        {
            ImportPrivateKeyInfo(new PrivateKeyInfo(parameters));
            return;
        }
        ImportPublicKeyInfo(new PublicKeyInfo(parameters));
    }

    /// <summary>
    /// This path does not go through a key factory. `_isPublicKey` is derived from whether the
    /// parameters contain private material.
    /// </summary>
    public void ImportDiffieHellman(DiffieHellmanParameters parameters)
    {
        EnsureUsable(false);
        ReleaseKey();
        _key = FeatureFlags2.CreateDiffieHellmanKey(parameters);
        _ownsKey = true;
        _isPublicKey = !FeatureFlags2.HasDiffieHellmanPrivateKey(parameters);
    }

    /// <summary>
    /// RSA and DSA accept only an encoded private key with no curve. Other algorithms build an
    /// algorithm name from the algorithm and curve, then dispatch on the format. A public key is
    /// accepted for any of them, a raw private key only for EdDsa, and an EC private key only for
    /// ECDsa or ECDH.
    /// </summary>
    public void ImportRaw(AsymmetricKeyAlgorithmId algorithm, string curve, byte[] keyData, PublicKeyFormat format)
    {
        EnsureUsable(false);
        ReleaseKey();

        switch (algorithm)
        {
            case AsymmetricKeyAlgorithmId.RSA:
            case AsymmetricKeyAlgorithmId.DSA:
                if (format != PublicKeyFormat.PrivateKey)
                    throw new CryptographicException(StringLookup.GetString(89789));
                if (curve != null)
                    throw new CryptographicException(StringLookup.GetString(89940));
                PrivateKeyInfo loaded = new PrivateKeyInfo();
                // The stream wraps the caller's array and is read-only. The key is then imported
                // through the normal private-key path, whose second `ReleaseKey` does nothing
                // because the key was already released.
                loaded.Load(new MemoryStream(keyData, false), null);
                ImportPrivateKeyInfo(loaded);
                return;
        }

        // The key size is passed as 0 because raw imports identify the key by algorithm and curve
        // alone.
        string algorithmName = AlgorithmNames.BuildSignatureName(algorithm, curve, 0, true);
        switch (format)
        {
            case PublicKeyFormat.PublicKey:
                ImportPublicKeyInfo(new PublicKeyInfo(AlgorithmNames.GetAlgorithmIdentifier(algorithmName), keyData));
                return;

            case PublicKeyFormat.PrivateKey:
                if (algorithm != AsymmetricKeyAlgorithmId.EdDsa)
                    throw new CryptographicException(StringLookup.GetString(89789));
                ImportPrivateKeyInfo(new PrivateKeyInfo(AlgorithmNames.GetAlgorithmIdentifier(algorithmName), keyData, null, default(AsymmetricKeyAlgorithmId?)));
                return;

            case PublicKeyFormat.ECPrivateKey:
                if (algorithm != AsymmetricKeyAlgorithmId.ECDsa && algorithm != AsymmetricKeyAlgorithmId.ECDH)
                    throw new CryptographicException(StringLookup.GetString(89789));
                AlgorithmInfo info = AlgorithmInfo.CreateFromRawPrivateKey(keyData, curve);
                ImportPrivateKeyInfo(new PrivateKeyInfo(info, algorithm));
                return;

            default:
                throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(8966), format, StringLookup.GetString(89964));
        }
    }

    /// <summary>
    /// Accepts only the `Supported` result, so a deprecated key counts as invalid here.
    /// `IsSupported` is the variant that can accept deprecated keys.
    /// </summary>
    public static bool IsKeyValid(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
    {
        return GetKeyCompliance(algorithm, curve, keySize) == SeekOrigin3.Supported;
    }

    internal static bool IsSupported(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize, bool allowDeprecated)
    {
        switch (GetKeyCompliance(algorithm, curve, keySize))
        {
            case SeekOrigin3.Supported:
                return true;
            case SeekOrigin3.Deprecated:
                return allowDeprecated;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns `Unsupported` when no name can be built. Every name except the one equal to the
    /// `StringLookup` value is classified by `KeyProvider`. For that name, size 0 (meaning default)
    /// is accepted, and otherwise the size must lie between 512 and the managed maximum. For
    /// example, 256 gives `Unsupported`, and 1024 gives `Supported` when the maximum is at least
    /// 1024.
    /// </summary>
    internal static SeekOrigin3 GetKeyCompliance(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
    {
        string name = AlgorithmNames.BuildSignatureName(algorithm, curve, keySize, false);
        if (name == null)
            return SeekOrigin3.Unsupported;

        if (name != StringLookup.GetString(97267))
            return KeyProvider.ClassifyKeyName(name);

        if (keySize == 0)
            return SeekOrigin3.Supported;

        if (keySize >= 512 && keySize <= ManagedDiffieHellman.GetMaxKeySize())
            return SeekOrigin3.Supported;

        return SeekOrigin3.Unsupported;
    }

    /// <summary>
    /// Builds a fresh instance of the requested size and returns its exported parameters, with
    /// false passed to `ExportParameters`. `GetDiffieHellmanParameters` instead returns a preset
    /// group for the size.
    /// </summary>
    public static DiffieHellmanParameters GenerateDiffieHellmanParameters(int keySize)
    {
        DiffieHellmanBase dh = new DiffieHellman2(keySize);
        return dh.ExportParameters(false);
    }

    internal static DiffieHellmanParameters GetDiffieHellmanParameters(int keySize)
    {
        return DiffieHellmanPresets.GetWellKnownGroup(keySize);
    }

    public void GenerateKeyBySize(AsymmetricKeyAlgorithmId algorithm, int keySize)
    {
        GenerateKeyImpl(algorithm, null, keySize);
    }

    public void GenerateKeyByCurve(AsymmetricKeyAlgorithmId algorithm, string curve)
    {
        GenerateKeyImpl(algorithm, curve, 0);
    }

    /// <summary>
    /// Fills in defaults before building the name. RSA with size 0 becomes 2048 and DSA becomes
    /// 1024, while EC and EdDSA get a default curve when none is given. Other algorithms pass
    /// through unchanged. For example, `GenerateKeyBySize(RSA, 0)` requests a 2048-bit RSA key.
    /// </summary>
    internal void GenerateKeyImpl(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
    {
        EnsureUsable(false);
        ReleaseKey();

        switch (algorithm)
        {
            case AsymmetricKeyAlgorithmId.RSA:
                keySize = keySize != 0 ? keySize : 2048;
                break;
            case AsymmetricKeyAlgorithmId.DSA:
                keySize = keySize != 0 ? keySize : 1024;
                break;
            case AsymmetricKeyAlgorithmId.ECDsa:
            case AsymmetricKeyAlgorithmId.ECDH:
                curve = curve ?? StringLookup.GetString(20762);
                break;
            case AsymmetricKeyAlgorithmId.EdDsa:
                curve = curve ?? StringLookup.GetString(8308);
                break;
        }

        string algorithmName = AlgorithmNames.BuildSignatureName(algorithm, curve, keySize, true);
        IKeyFactory factory = GetKeyFactory(algorithmName);
        // The factory may exist yet be unable to generate keys. That `NotSupportedException` is
        // also surfaced as a `CryptographicException`, with no inner exception.
        try
        {
            _key = factory.CreateNewKey();
        }
        catch (NotSupportedException)
        {
            throw new CryptographicException(StringLookup.GetString(89880));
        }
        _ownsKey = true;
        _isPublicKey = false;
    }

    public byte[] SignHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm)
    {
        if (hash == null)
            throw new ArgumentNullException(StringLookup.GetString(11310));
        EnsureUsable(true);

        ISignatureAlgorithm signer = _key as ISignatureAlgorithm;
        if (signer == null)
            throw new CryptographicException(StringLookup.GetString(85015));

        // The spec comes from the requested hash and the key's own algorithm, so the same call
        // works for any key type that can sign.
        SignatureSpec spec = SignatureSpec.Create(hashAlgorithm, _key.AlgorithmId);
        byte[] signature = signer.Sign(hash, spec);
        // The signature is normalized on the way out so RSA output always has the key's byte
        // length.
        signature = NormalizeSignature(signature);
        return signature;
    }

    internal byte[] SignWithParameters(byte[] hash, SignatureParameters parameters)
    {
        if (hash == null)
            throw new ArgumentNullException(StringLookup.GetString(11310));
        EnsureUsable(true);

        SignatureFormat format;
        HashingAlgorithmId hashAlgorithm;
        SignatureSpec spec;
        // Resolve derives the output format, the hash algorithm and the signature spec from the
        // parameters plus the key's algorithm and size.
        SignatureParameters.Resolve(parameters, _key.AlgorithmId, _key.KeySize, out format, out hashAlgorithm, out spec);

        ISignatureAlgorithm signer = _key as ISignatureAlgorithm;
        if (signer == null)
            throw new CryptographicException(StringLookup.GetString(85015));

        byte[] signature = signer.Sign(hash, spec);
        signature = NormalizeSignature(signature);
        // Normalization comes before formatting. The verify paths undo this in the reverse order:
        // unpad first, then normalize.
        return SignatureFormatter.PadSignature(_key, signature, format);
    }

    public byte[] Sign(byte[] data)
    {
        // Passes null parameters, leaving `Resolve` to choose from the key's algorithm and size.
        return SignData(data, null);
    }

    public byte[] SignData(byte[] data, SignatureParameters parameters)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(11992));
        EnsureUsable(true);

        SignatureFormat format;
        HashingAlgorithmId hashAlgorithm;
        SignatureSpec spec;
        SignatureParameters.Resolve(parameters, _key.AlgorithmId, _key.KeySize, out format, out hashAlgorithm, out spec);

        // With the default padding scheme, a key that can sign raw data does its own hashing. That
        // branch skips `NormalizeSignature` and applies only the format padding.
        if (spec.KeyType == SignaturePaddingScheme.Default)
        {
            IHashSignatureAlgorithm dataSigner = _key as IHashSignatureAlgorithm;
            if (dataSigner != null)
            {
                byte[] dataSignature = dataSigner.SignData(data, hashAlgorithm);
                return SignatureFormatter.PadSignature(_key, dataSignature, format);
            }
        }

        ISignatureAlgorithm signer = _key as ISignatureAlgorithm;
        if (signer == null)
            throw new CryptographicException(StringLookup.GetString(90072));

        // Fallback path: the data is hashed here with the resolved hash algorithm, and the hash is
        // signed like in `SignWithParameters`.
        byte[] hash = HashComputer2.ComputeHash(hashAlgorithm, data);
        byte[] signature = signer.Sign(hash, spec);
        signature = NormalizeSignature(signature);
        return SignatureFormatter.PadSignature(_key, signature, format);
    }

    public bool VerifyHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm, byte[] signature)
    {
        if (hash == null)
            throw new ArgumentNullException(StringLookup.GetString(11310));
        if (signature == null)
            throw new ArgumentNullException(StringLookup.GetString(11305));
        EnsureUsable(true);

        ISignatureAlgorithm verifier = _key as ISignatureAlgorithm;
        if (verifier == null)
            throw new CryptographicException(StringLookup.GetString(85224));

        SignatureSpec spec = SignatureSpec.Create(hashAlgorithm, _key.AlgorithmId);
        // A short RSA signature is brought to key length before verification, so signatures with
        // leading bytes dropped still reach the verifier at full size.
        signature = NormalizeSignature(signature);
        return verifier.VerifyHash(hash, signature, spec);
    }

    /// <summary>
    /// Applies only to RSA keys. The signature goes to `ByteArrayUtilities.PadLeft` with the key's
    /// byte length as the target. For example, a 255-byte signature under a 2048-bit key is given a
    /// target of 256.
    /// </summary>
    private byte[] NormalizeSignature(byte[] signature)
    {
        if (Algorithm == AsymmetricKeyAlgorithmId.RSA)
        {
            int length = GetKeyLength();
            signature = ByteArrayUtilities.PadLeft(signature, length);
        }
        return signature;
    }

    internal bool VerifyWithParameters(byte[] hash, byte[] signature, SignatureParameters parameters)
    {
        if (hash == null)
            throw new ArgumentNullException(StringLookup.GetString(11310));
        if (signature == null)
            throw new ArgumentNullException(StringLookup.GetString(11305));
        EnsureUsable(true);

        SignatureFormat format;
        HashingAlgorithmId hashAlgorithm;
        SignatureSpec spec;
        SignatureParameters.Resolve(parameters, _key.AlgorithmId, _key.KeySize, out format, out hashAlgorithm, out spec);

        ISignatureAlgorithm verifier = _key as ISignatureAlgorithm;
        if (verifier == null)
            throw new CryptographicException(StringLookup.GetString(90083));

        // Removes the output formatting first and then normalizes, the reverse of the signing
        // order.
        signature = SignatureFormatter.UnpadSignature(_key, signature, format);
        signature = NormalizeSignature(signature);
        return verifier.VerifyHash(hash, signature, spec);
    }

    public bool Verify(byte[] data, byte[] signature)
    {
        return VerifyData(data, signature, null);
    }

    public bool VerifyData(byte[] data, byte[] signature, SignatureParameters parameters)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(11992));
        if (signature == null)
            throw new ArgumentNullException(StringLookup.GetString(11305));
        EnsureUsable(true);

        SignatureFormat format;
        HashingAlgorithmId hashAlgorithm;
        SignatureSpec spec;
        SignatureParameters.Resolve(parameters, _key.AlgorithmId, _key.KeySize, out format, out hashAlgorithm, out spec);

        if (spec.KeyType == SignaturePaddingScheme.Default)
        {
            IHashSignatureAlgorithm dataVerifier = _key as IHashSignatureAlgorithm;
            if (dataVerifier != null)
            {
                // The direct data-verification branch unpads but does not normalize, matching
                // `SignData`'s direct branch.
                signature = SignatureFormatter.UnpadSignature(_key, signature, format);
                return dataVerifier.VerifyData(data, hashAlgorithm, signature);
            }
        }

        ISignatureAlgorithm verifier = _key as ISignatureAlgorithm;
        if (verifier == null)
            throw new CryptographicException(StringLookup.GetString(90083));

        signature = SignatureFormatter.UnpadSignature(_key, signature, format);
        byte[] hash = HashComputer2.ComputeHash(hashAlgorithm, data);
        signature = NormalizeSignature(signature);
        return verifier.VerifyHash(hash, signature, spec);
    }

    public byte[] Encrypt(byte[] data)
    {
        return EncryptWith(data, null);
    }

    public byte[] EncryptWith(byte[] data, EncryptionParameters parameters)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(92992));
        EnsureUsable(true);

        HashSpec padding;
        // The data length is passed so the padding choice can depend on it.
        EncryptionParameters.BuildPaddingInfo(parameters, _key.AlgorithmId, _key.KeySize, data.Length, out padding);

        IKeyCipher cipher = _key as IKeyCipher;
        if (cipher != null)
            return cipher.Encrypt(data, padding);

        // A key with no cipher but a native blob returns that blob for empty input only. Any
        // non-empty input to such a key falls through to the exception.
        IKeyBlobProvider provider = _key as IKeyBlobProvider;
        if (provider != null && data.Length == 0)
            return provider.GetKeyBlob();

        throw new CryptographicException(StringLookup.GetString(86318));
    }

    public byte[] Decrypt(byte[] data)
    {
        return DecryptWith(data, null);
    }

    public byte[] DecryptWith(byte[] data, EncryptionParameters parameters)
    {
        if (data == null)
            throw new ArgumentNullException(StringLookup.GetString(92992));
        EnsureUsable(true);

        HashSpec padding;
        // Unlike encryption, no input length is supplied here.
        EncryptionParameters.BuildPaddingInfo(parameters, _key.AlgorithmId, _key.KeySize, null, out padding);

        IKeyCipher cipher = _key as IKeyCipher;
        if (cipher != null)
            return cipher.Decrypt(data, padding);

        // Fallback for keys without a cipher. A null result from `EncryptAndReverse` counts as
        // failure and reaches the exception below.
        IHashComputer computer = _key as IHashComputer;
        if (computer != null)
        {
            byte[] result = computer.EncryptAndReverse(data);
            if (result != null)
                return result;
        }

        throw new CryptographicException(StringLookup.GetString(86526));
    }

    /// <summary>
    /// Returns null, instead of throwing, when the key lacks the needed interface or produces no
    /// result. `DecryptRequired` turns that null into an exception.
    /// </summary>
    internal byte[] TryDecryptRaw(byte[] data)
    {
        EnsureUsable(true);
        IHashComputer computer = _key as IHashComputer;
        if (computer != null)
            return computer.EncryptAndReverse(data);
        return null;
    }

    internal byte[] DecryptRequired(byte[] data)
    {
        byte[] result = TryDecryptRaw(data);
        if (result == null)
            throw new CryptographicException(StringLookup.GetString(88159));
        return result;
    }

    /// <summary>
    /// Keys that can convert get the peer's bytes wrapped as a `PublicKeyInfo` under the key's own
    /// algorithm identifier. Other keys compute a raw secret from the peer bytes, force it to
    /// exactly the key's byte length, and return a keyed hash transform. That transform uses the
    /// hash algorithm found from the key's name.
    /// </summary>
    public KeyAgreement CreateDigestKey(byte[] publicKey)
    {
        EnsureUsable(true);

        IKeyConverter converter = _key as IKeyConverter;
        if (converter != null)
        {
            AlgorithmIdentifier algorithmId = AlgorithmNames.GetAlgorithmIdentifier(_key.Name);
            PublicKeyInfo info = new PublicKeyInfo(algorithmId, publicKey);
            return converter.CreateEncryptor(info);
        }

        byte[] secret = TryDecryptRaw(publicKey);
        if (secret == null)
            throw new CryptographicException(StringLookup.GetString(88165));

        int length = GetKeyLength();
        // The minimum and maximum are both the key length. For example, a 2048-bit key needs
        // exactly 256 bytes, and a length that cannot be met throws a `CryptographicException`
        // built from the helper's message.
        secret = ByteArrayUtilities.ToFixedLength(secret, length, length, message => new CryptographicException(message));

        HashingAlgorithmId hashAlgorithm = AlgorithmNames.GetHashAlgorithmFromName(AlgorithmOid);
        return new KeyedHashTransform(secret, hashAlgorithm);
    }
}
