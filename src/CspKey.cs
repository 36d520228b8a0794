/*
 * Wraps a CNG key handle and its storage-provider handle as a certificate key that can sign
 * hashes, decrypt RSA data, export its public and private parts and delete its container. A key
 * comes from OpenKeyContainer, or from FromPrivateKey, which imports a raw PKCS #8 blob under a
 * container name, frees the import handles and reopens the key by name. The constructor reads the
 * key's algorithm group once, and the capability checks, Sign and Decrypt all branch on that
 * stored value. Native calls that return data run twice: first with a null buffer to learn the
 * size, then with a buffer of that size.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

[SecuritySafeCritical]
internal class CspKey : CertificateKeyBase
{
    private const string MessageCouldNotFindParser = "Could not find parser for the: {0}";
    private const string NistCurvePrefix = "nistp";

    /// <summary>
    /// Flag values passed as dwFlags to the native key calls; the padding flags select how the
    /// padding-info pointer handed to sign and decrypt is read.
    /// </summary>
    private const int NCRYPT_MACHINE_KEY_FLAG = 0x20;
    private const int NCRYPT_SILENT_FLAG = 0x40;
    private const int NCRYPT_PAD_PKCS1_FLAG = 0x2;
    private const int NCRYPT_PAD_OAEP_FLAG = 0x4;
    private const int NCRYPT_PAD_PSS_FLAG = 0x8;
    private const uint NCRYPT_IMPORT_FLAGS = 0x440;
    private const int NCRYPT_ALLOW_EXPORT_POLICY = 3;

    /// <summary>
    /// Set once by the constructor; an unrecognized group leaves -1, so both capability checks
    /// return false and Decrypt throws.
    /// </summary>
    private readonly AsymmetricKeyAlgorithmId algorithm;
    private readonly IntPtr hKey;
    /// <summary>
    /// When false, ReleaseHandles frees neither handle and the caller keeps ownership of them.
    /// </summary>
    private readonly bool ownProvider;
    private readonly IntPtr hProvider;
    private bool _containerDeleted; // key is deleted via DeleteKeyContainer

    public CspKey(IntPtr hKey, IntPtr hProvider, Func<CspParameters> getParameters, bool ownProvider)
        : base(getParameters)
    {
        this.hKey = hKey;
        this.hProvider = hProvider;
        this.ownProvider = ownProvider;

        // The group name is read from a key property and compared against known names. Because
        // this is done in the constructor, a handle that cannot answer the property query makes
        // construction throw.
        string group = PropertyGetString(StringLookup.GetString(84135));
        if (group == StringLookup.GetString(27706))
            this.algorithm = AsymmetricKeyAlgorithmId.RSA;
        else if (group == StringLookup.GetString(81981))
            this.algorithm = AsymmetricKeyAlgorithmId.DSA;
        else if (group == StringLookup.GetString(81977))
            this.algorithm = AsymmetricKeyAlgorithmId.ECDsa;
        else if (group == StringLookup.GetString(84311))
            this.algorithm = AsymmetricKeyAlgorithmId.ECDH;
        else if (group == StringLookup.GetString(84306))
            this.algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
        else
            this.algorithm = (AsymmetricKeyAlgorithmId)(-1);
    }

    /// <summary>
    /// Both conditions are needed: CNG must be available and the OS must be Vista or later.
    /// </summary>
    public static bool IsSupported => FeatureFlags.IsCngAvailable && CoreUtilities.IsWindowsVistaOrLater;

    public static CspKey OpenKeyContainer(CspParameters cspp, bool silent, bool throwOnError)
    {
        // Only provider type 0 is accepted, since the key is opened by provider name through the
        // key storage provider.
        if (cspp.ProviderType != 0)
        {
            if (!throwOnError) return null;
            throw new CryptographicException(StringLookup.GetString(84303));
        }

        IntPtr hProvider;
        int hr = FeatureFlags.OpenStorageProvider(out hProvider, cspp.ProviderName, 0);

        try
        {
            if (hr != 0)
            {
                if (!throwOnError) return null;
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84288), hr));
            }

            int flags = 0;
            if (silent) flags |= NCRYPT_SILENT_FLAG;
            if ((cspp.Flags & CspProviderFlags.UseMachineKeyStore) != 0) flags |= NCRYPT_MACHINE_KEY_FLAG;

            IntPtr hKey;
            hr = FeatureFlags.OpenKey(hProvider, out hKey, cspp.KeyContainerName, cspp.KeyNumber, flags);
            if (hr != 0)
            {
                if (!throwOnError) return null;
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84236), hr));
            }

            // Ownership of the provider handle moves to the new CspKey; zeroing the local stops
            // the finally block from freeing a handle the key now owns.
            IntPtr provider = hProvider;
            hProvider = IntPtr.Zero;
            return new CspKey(hKey, provider, () => cspp, true);
        }
        finally
        {
            // Runs on every early exit, including the null returns when throwOnError is false, so
            // a provider opened before a failed key open is still freed.
            if (hProvider != IntPtr.Zero) FreeHandle(hProvider);
        }
    }

    public override bool CanHandleSignature(SignatureSpec spec)
    {
        // RSA accepts PKCS#1 with any hash, or PSS only when the signature hash equals the digest
        // hash; DSA and ECDsa accept only the default scheme; ECDH, DiffieHellman and unrecognized
        // keys are rejected.
        switch (this.algorithm)
        {
            case AsymmetricKeyAlgorithmId.RSA:
                if (spec.KeyType != SignaturePaddingScheme.Pkcs1)
                {
                    if (spec.KeyType != SignaturePaddingScheme.Pss || spec.SignatureHash != spec.DigestHash) return false;
                }
                break;
            case AsymmetricKeyAlgorithmId.DSA:
            case AsymmetricKeyAlgorithmId.ECDsa:
                if (spec.KeyType != SignaturePaddingScheme.Default) return false;
                if (spec.SignatureHash == SignatureHashAlgorithm.Unsupported) return false;
                break;
            default:
                return false;
        }

        // The hash must also be one of the five listed algorithms. For example, an ECDsa key with
        // the default scheme and SHA384 passes both switches.
        switch (spec.SignatureHash)
        {
            case SignatureHashAlgorithm.MD5:
            case SignatureHashAlgorithm.SHA1:
            case SignatureHashAlgorithm.SHA256:
            case SignatureHashAlgorithm.SHA384:
            case SignatureHashAlgorithm.SHA512:
                return true;

            case SignatureHashAlgorithm.MD5SHA1:
                // not supported by native providers
                return false;

            default:
                return false;
        }
    }

    [SecuritySafeCritical]
    public override byte[] Sign(byte[] hash, SignatureSpec spec)
    {
        ThrowIfDisposed();

        if (spec.SignatureHash == SignatureHashAlgorithm.MD5SHA1)
            throw new CryptographicException(StringLookup.GetString(84265));

        IDisposable toDispose = null;
        try
        {
            SignaturePaddingScheme padding = spec.KeyType;
            IntPtr hashAlgId;
            int dwFlags;

            if (this.algorithm == AsymmetricKeyAlgorithmId.RSA)
            {
                if (padding == SignaturePaddingScheme.Pkcs1)
                {
                    // Builds a one-field padding structure in native memory: a pointer at offset 0
                    // that refers to the UTF-16 hash name stored right after it, so a single
                    // buffer holds both and one Dispose frees them.
                    var b = Encoding.Unicode.GetBytes(spec.SignatureHash + StringLookup.GetString(84470));
                    var buf = new NativeBuffer(IntPtr.Size + b.Length);
                    toDispose = buf;

                    buf.WriteIntPtr(0, new IntPtr(((IntPtr)buf.GetPointer()).ToInt64() + IntPtr.Size));
                    buf.CopyFrom(b, 0, b.Length, IntPtr.Size);

                    hashAlgId = buf.GetPointer();
                    dwFlags = NCRYPT_PAD_PKCS1_FLAG;
                }
                else if (padding == SignaturePaddingScheme.Pss)
                {
                    if (spec.SignatureHash != spec.DigestHash)
                        throw new CryptographicException(StringLookup.GetString(84468));

                    // The PSS padding information comes from ManagedSignatureKey, which is
                    // converted to a pointer and disposed in the finally block.
                    var alg = new ManagedSignatureKey(spec.SignatureHash, spec.OutputLength);
                    toDispose = alg;

                    hashAlgId = (IntPtr)alg;
                    dwFlags = NCRYPT_PAD_PSS_FLAG;
                }
                else
                {
                    throw new CryptographicException(StringLookup.GetString(85029));
                }
            }
            else if (padding == SignaturePaddingScheme.Default)
            {
                // DSA and ECDsa signatures take no padding info and no flags.
                hashAlgId = IntPtr.Zero;
                dwFlags = 0;
            }
            else
            {
                throw new CryptographicException(StringLookup.GetString(85029));
            }

            int cbSignature;
            // The first call only asks for the signature size; the second fills outbuf, and
            // GetSegment trims it to the length that call reports.
            int ret = FeatureFlags.SignHash(this.hKey, hashAlgId, hash, hash.Length, null, 0, out cbSignature, dwFlags);
            if (ret != 0)
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84397), ret));

            byte[] outbuf = new byte[cbSignature];
            ret = FeatureFlags.SignHash(this.hKey, hashAlgId, hash, hash.Length, outbuf, cbSignature, out cbSignature, dwFlags);
            if (ret != 0)
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84596), ret));

            return ByteArrayUtilities.GetSegment(outbuf, 0, cbSignature);
        }
        finally
        {
            if (toDispose != null) toDispose.Dispose();
        }
    }

    public override bool CanHandleRequest(HashSpec spec)
    {
        if (this.algorithm != AsymmetricKeyAlgorithmId.RSA) return false;

        // Only RSA keys qualify, and only when both hash identifiers match, which is the same rule
        // Decrypt enforces for OAEP.
        return spec.SecondHashId == spec.HashId;
    }

    [SecuritySafeCritical]
    public override byte[] Decrypt(byte[] data, HashSpec spec)
    {
        ThrowIfDisposed();

        if (this.algorithm != AsymmetricKeyAlgorithmId.RSA)
            throw new CryptographicException(StringLookup.GetString(84486));

        ManagedHashKey paddingKey;
        int dwFlags;

        switch (spec.Kind)
        {
            case PaddingMode3.Oaep:
                if (spec.SecondHashId != spec.HashId)
                    throw new CryptographicException(StringLookup.GetString(84693));
                // The OAEP padding information is built from the hash and spec.Key, and it is
                // disposed in the finally block.
                paddingKey = new ManagedHashKey(spec.HashId, spec.Key);
                dwFlags = NCRYPT_PAD_OAEP_FLAG;
                break;
            case PaddingMode3.Pkcs1:
                paddingKey = null;
                dwFlags = NCRYPT_PAD_PKCS1_FLAG;
                break;

            default:
                throw new CryptographicException(StringLookup.GetString(85029));
        }

        try
        {
            IntPtr ptrParam = paddingKey == null ? IntPtr.Zero : (IntPtr)paddingKey;

            ThrowIfDisposed();

            int cbData = -1;
            // The size query must succeed and report a non-negative length before the output
            // buffer is allocated.
            int hr = FeatureFlags.DecryptData(this.hKey, data, data.Length, ptrParam, null, 0, out cbData, dwFlags);
            if (hr != 0 || cbData < 0)
            {
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84621), hr));
            }

            var buf = new byte[cbData];
            hr = FeatureFlags.DecryptData(this.hKey, data, data.Length, ptrParam, buf, cbData, out cbData, dwFlags);
            if (hr != 0)
            {
                throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84621), hr));
            }

            return ByteArrayUtilities.GetSegment(buf, 0, cbData);
        }
        finally
        {
            if (paddingKey != null) ((IDisposable)paddingKey).Dispose();
        }
    }

    /// <summary>
    /// Deletes the underlying key.
    /// </summary>
    public void DeleteKeyContainer(bool silent, bool throwIfNeeded)
    {
        ThrowIfDisposed();

        // Silent mode suppresses any UI the provider might show. On failure with throwIfNeeded
        // false, the key stays open and undisposed.
        int flags = silent ? NCRYPT_SILENT_FLAG : 0;
        int hr = FeatureFlags.DeleteKey(hKey, flags);
        if (hr != 0)
        {
            if (throwIfNeeded) throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84827), hr));
            return;
        }

        // Set before Dispose so that ReleaseHandles skips freeing hKey after the container has
        // been deleted.
        _containerDeleted = true;
        Dispose();
    }

    public static bool KeyContainerExists(CspParameters prms)
    {
        // Opens silently and without throwing, so a wrong provider type or a failed provider or
        // key open all count as absent; the using disposes the opened key and does nothing on
        // null.
        using (var key = OpenKeyContainer(prms, true, false))
        {
            return key != null;
        }
    }

    public PublicKeyInfo GetPublicKeyInfo()
    {
        ThrowIfDisposed();

        // ECC keys and other keys are exported in different public blob formats; the chosen format
        // decides how the codec later decodes the data.
        string fmt = IsECC() ? StringLookup.GetString(84843) : StringLookup.GetString(84854);
        var data = GetKeyData(true, fmt);

        // The key size is read from a property as a 4-byte integer in native byte order.
        var prms = new KeyDescriptor
        {
            Algorithm = this.algorithm,
            Size = BitConverter.ToInt32(PropertyGet(StringLookup.GetString(84765)), 0)
        };

        ParsePublicKey(data, prms);

        var keyAlgorithm = PublicKeyAlgorithm.GetByKeyInfo(prms);
        // Throws when no algorithm matches the descriptor or the match has no codec to decode the
        // blob.
        if (keyAlgorithm == null || !keyAlgorithm.KeyParameters.HasCodec)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84758), prms));

        IKeyCodec codec = keyAlgorithm.KeyParameters.Codec;
        return codec.DecodePublicKey(data);
    }

    private void ParsePublicKey(byte[] data, KeyDescriptor prms)
    {
        if (!IsECC())
            return;

        // A blob with a named curve takes its label from a lowercased key property; otherwise the
        // label is a fixed prefix plus the bit size, so a 384-bit key gets that prefix followed by
        // 384.
        if (CurveTables.HasNamedCurve(data))
        {
            prms.Label = PropertyGetString(StringLookup.GetString(84787)).ToLowerInvariant();
            return;
        }

        prms.Label = StringLookup.GetString(84774) + prms.Size;
    }

    private bool IsECC()
    {
        return this.algorithm == AsymmetricKeyAlgorithmId.ECDsa || this.algorithm == AsymmetricKeyAlgorithmId.ECDH;
    }

    [SecuritySafeCritical]
    public override PrivateKeyInfo GetPrivateKeyInfo(bool silent)
    {
        ThrowIfDisposed();

        // RSA keys on the standard platform before Windows 8 are exported through a separate path;
        // all other keys are exported as a private blob and loaded directly.
        if (this.algorithm == AsymmetricKeyAlgorithmId.RSA && CoreUtilities.IsStandardPlatform && !CoreUtilities.IsWindows8Plus)
            return GetPrivateKeyAsRSAParameters(silent);

        var data = GetKeyData(silent, StringLookup.GetString(84768));
        var res = new PrivateKeyInfo();

        res.Load(data, null);
        return res;
    }

    private PrivateKeyInfo GetPrivateKeyAsRSAParameters(bool silent)
    {
        var data = GetKeyData(silent, StringLookup.GetString(84943));
        IKeyCodec codec = KeyFormatProviders.PrimaryKeyFormatter;
        PrivateKeyInfo parsed = codec.DecodePrivateKey(data);

        var prv = parsed.GetRsaParameters();
        // D is cleared before import, so the private parameters returned come from the ManagedRsa
        // export rather than from the exported blob.
        prv.D = null;

        if (FeatureFlags2.ManagedRsaDisabled)
            throw new CryptographicException(StringLookup.GetString(84988));

        var coreRSA = new ManagedRsa();
        coreRSA.ImportParameters(prv);

        var fullPrv = coreRSA.ExportParameters(true);
        return new PrivateKeyInfo(fullPrv);
    }

    [SecuritySafeCritical]
    protected override void ReleaseNativeHandles()
    {
        ReleaseHandles();
    }

    /// <summary>
    /// Imports the key first and then reopens it by container name, silently and throwing on
    /// failure, so the returned key holds its own handles.
    /// </summary>
    internal static CspKey FromPrivateKey(PrivateKeyInfo info, KeyContainerOptions options)
    {
        if (info == null) throw new ArgumentNullException(StringLookup.GetString(15854));

        ImportPrivateKey(info, options);
        CspParameters cspp = CreateParameters(options);
        return OpenKeyContainer(cspp, true, true);
    }

    private void ReleaseHandles()
    {
        if (!ownProvider) return;

        // The key handle is skipped once DeleteKeyContainer has succeeded; return codes are
        // ignored here, unlike in FreeHandle.
        if (this.hKey != IntPtr.Zero && !_containerDeleted) FeatureFlags.FreeObject(this.hKey);
        if (hProvider != IntPtr.Zero) FeatureFlags.FreeObject(hProvider);
    }

    private static void ImportPrivateKey(PrivateKeyInfo info, KeyContainerOptions options)
    {
        IntPtr hkey = IntPtr.Zero;
        IntPtr hProvider = IntPtr.Zero;

        try
        {
            string name = options.ContainerName;
            byte[] data = ExportPrivateKey(info);

            // The container name goes to the import call as a single parameter buffer, which the
            // list builds into the native parameter array.
            var nameBuffer = new ParameterBuffer(DsaStructures.BlobKind.KeyName, name);
            var buffers = new ParameterBuffer[] { nameBuffer };

            using (var list = new ParameterList((IEnumerable<ParameterBuffer>)buffers))
            {
                hProvider = OpenDefaultProvider();
                DsaStructures.BlobParameters prms = list.BuildArray();
                // Fixed import flags are combined with options from KeyContainerOptions.
                uint flags = NCRYPT_IMPORT_FLAGS | options.BuildKeyFlags();

                int hr = FeatureFlags.ImportKey(hProvider, IntPtr.Zero, StringLookup.GetString(84768), ref prms, out hkey, data, data.Length, flags);
                FeatureFlags.CheckError(hr);
            }

            // The export policy is set before the key is finalized, then both handles are freed;
            // the imported key stays only in the provider under its name.
            AllowExport(hkey);
            FinalizeKey(hkey);
        }
        finally
        {
            if (hkey != IntPtr.Zero) FreeHandle(hkey);
            if (hProvider != IntPtr.Zero) FreeHandle(hProvider);
        }
    }

    /// <summary>
    /// Any nonzero result from freeing is turned into an exception by CheckError.
    /// </summary>
    private static void FreeHandle(IntPtr handle)
    {
        int hr = FeatureFlags.FreeObject(handle);
        FeatureFlags.CheckError(hr);
    }

    private static IntPtr OpenDefaultProvider()
    {
        IntPtr hProvider;
        int hr = FeatureFlags.OpenStorageProvider(out hProvider, StringLookup.GetString(84915), 0);
        FeatureFlags.CheckError(hr);
        return hProvider;
    }

    private static CspParameters CreateParameters(KeyContainerOptions options)
    {
        // Uses the same provider name as OpenDefaultProvider and the same container name used at
        // import, so OpenKeyContainer finds the key just imported.
        var cspp = new CspParameters(0, StringLookup.GetString(84915), options.ContainerName);
        if (options.UsesEcdsaProvider)
            cspp.Flags |= CspProviderFlags.UseMachineKeyStore;

        cspp.KeyNumber = 0;
        return cspp;
    }

    private static void FinalizeKey(IntPtr hKey)
    {
        int hr = FeatureFlags.FinalizeKey(hKey, 0u);
        FeatureFlags.CheckError(hr);
    }

    private static void AllowExport(IntPtr hKey)
    {
        // The policy value is passed to the property as its 4-byte native representation.
        byte[] policy = BitConverter.GetBytes(NCRYPT_ALLOW_EXPORT_POLICY);
        int hr = FeatureFlags.SetProperty(hKey, StringLookup.GetString(87115), policy, policy.Length, 0u);
        FeatureFlags.CheckError(hr);
    }

    private static byte[] ExportPrivateKey(PrivateKeyInfo info)
    {
        var stream = new MemoryStream();
        // Raw PKCS #8 is the layout the import call expects, under the same blob type that
        // GetPrivateKeyInfo exports.
        info.Save(stream, null, PrivateKeyFormat.RawPkcs8);
        return stream.ToArray();
    }

    private byte[] PropertyGet(string name)
    {
        ThrowIfDisposed();

        int cbData = -1;
        // Two-call pattern: a length query with a null buffer, then a read into a buffer of that
        // size, trimmed to the length actually returned.
        int hr = FeatureFlags.GetProperty(hKey, name, null, 0, out cbData, 0);
        if (hr != 0 || cbData < 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(87165), hr));

        var buf = new byte[cbData];
        hr = FeatureFlags.GetProperty(hKey, name, buf, cbData, out cbData, 0);
        if (hr != 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(87165), hr));

        return ByteArrayUtilities.GetSegment(buf, 0, cbData);
    }

    private string PropertyGetString(string name)
    {
        byte[] data = PropertyGet(name);
        // Property strings come back as UTF-16 with a terminating NUL, which is trimmed so
        // comparisons with plain strings match.
        return Encoding.Unicode.GetString(data).TrimEnd('\0');
    }

    private byte[] GetKeyData(bool silent, string blobType)
    {
        int flags = silent ? NCRYPT_SILENT_FLAG : 0;

        int blobLen;
        // Same two-call pattern as PropertyGet, but the whole buffer is returned without trimming
        // to the second reported length.
        int hr = FeatureFlags.ExportKey(hKey, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobLen, flags);
        if (hr != 0 || blobLen < 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(87058), hr));

        byte[] res = new byte[blobLen];
        hr = FeatureFlags.ExportKey(hKey, IntPtr.Zero, blobType, IntPtr.Zero, res, blobLen, out blobLen, flags);
        if (hr != 0)
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(87058), hr));

        return res;
    }
}
