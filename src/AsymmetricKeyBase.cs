/*
 * Wraps a native asymmetric key handle and runs key generation, import, export, signing,
 * verification, padded transforms and key agreement through DsaStructures calls. Key state is
 * keyHandle plus two readiness flags: the import methods fill the handle and set the flags, and
 * EnsureNativeKey and EnsureReady generate a key on demand when none is loaded. Native calls that
 * return data run twice: the first call, with no buffer, reports the size, and the second fills an
 * array of that size. Static state caches a strength result per provider and a one-time check of
 * whether maximum cipher strength works. Most members throw ObjectDisposedException once Dispose
 * has run.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;


/// <summary>
/// Represents a private/public key held by a native key handle.
/// </summary>
[SecuritySafeCritical]
internal abstract class AsymmetricKeyBase : IDisposable, IKeyExporter, IKeyAlgorithm
{

	/// <summary>
	/// Verification statuses that VerifySignature turns into a false result instead of an
	/// exception.
	/// </summary>
	private const uint InvalidSignatureStatus = 0xC000A000;
	private const uint InvalidParameterStatus = 0xC000000D;

	/// <summary>
	/// Padding flags passed to the native sign, verify and transform calls; CreateSignatureArgs and
	/// Transform pick one of them from the spec.
	/// </summary>
	private const uint PaddingPkcs1 = 2;
	private const uint PaddingOaep = 4;
	private const uint PaddingPss = 8;

	/// <summary>
	/// Hash values that Transform and CreateSignatureArgs reject with a CryptographicException
	/// before any native call.
	/// </summary>
	private const HashingAlgorithmId UnsupportedEncryptionHash = (HashingAlgorithmId)2;
	private const SignatureHashAlgorithm UnsupportedSignatureHash = (SignatureHashAlgorithm)8;

	/// <summary>
	/// Native key owned by this instance. It is replaced by import or generation, released in
	/// Dispose(bool), and shared with the KeyPairHandle that CreateKeyTransport returns.
	/// </summary>
	private DsaStructures.KeyHandle keyHandle;

	private readonly int keySize;
	private readonly string algorithmName;

	private static readonly Func<ProviderKey, SeekOrigin3> strengthResolver;
	private static readonly Lazy<bool> maxStrengthAvailable;
	/// <summary>
	/// Passed as the import-key argument to every ImportKeyPair call.
	/// </summary>
	private static readonly DsaStructures.KeyHandle emptyKeyHandle;

	private bool disposed;
	private bool publicKeyReady;
	private bool privateKeyReady;
	/// <summary>
	/// Holds a copy of the bytes given to LoadPrivateKey(byte[]); ReplaceKeyData sets it back to
	/// null.
	/// </summary>
	private byte[] keyData;
	private PublicKeyAlgorithm descriptor;
	private readonly IKeyCodec formatter;

	/// <summary>
	/// Checks whether the key can be used with the specified signature.
	/// </summary>
	public abstract bool CanHandleSignature(SignatureSpec spec);

	static AsymmetricKeyBase()
	{
		strengthResolver = new Func<ProviderKey, SeekOrigin3>(ResolveStrength);
		// Wraps the resolver so that each distinct ProviderKey, compared through its Equals and
		// GetHashCode, is resolved once and then served from the cache.
		strengthResolver = DelegateExtensions.MemoizeConcurrent<SeekOrigin3, ProviderKey>(strengthResolver);
		// ExecutionAndPublication runs CheckMaxStrength at most once, even when several threads
		// ask at the same time; every caller then sees the same result.
		maxStrengthAvailable = new Lazy<bool>(new Func<bool>(CheckMaxStrength), LazyThreadSafetyMode.ExecutionAndPublication);
		emptyKeyHandle = new DsaStructures.KeyHandle();
	}


	/// <summary>
	/// Initializes a key of the specified algorithm.
	/// </summary>
	/// <param name="algorithm">The algorithm that describes the key.</param>
	protected AsymmetricKeyBase(PublicKeyAlgorithm algorithm)
	{
		// The name, size and codec are read once here, so an algorithm with null Descriptor or
		// KeyParameters fails here rather than later.
		if (algorithm == null) throw new ArgumentNullException(StringLookup.GetString(88679));

		this.descriptor = algorithm;
		this.algorithmName = algorithm.Descriptor.Name;
		this.keySize = algorithm.KeyParameters.Size.Bits;
		this.formatter = algorithm.KeyParameters.Codec;
	}


	/// <summary>
	/// The algorithm that describes the key.
	/// </summary>
	public PublicKeyAlgorithm Descriptor
	{
		get
		{
			ThrowIfDisposed();
			return descriptor;
		}
		private set
		{
			ThrowIfDisposed();
			descriptor = value;
		}
	}


	/// <summary>
	/// Asymmetric key algorithm.
	/// </summary>
	public virtual AsymmetricKeyAlgorithmId AlgorithmId
	{
		get
		{
			ThrowIfDisposed();
			return Descriptor.AlgorithmId;
		}
	}


	/// <summary>
	/// The algorithm name.
	/// </summary>
	public virtual string Name
	{
		get
		{
			ThrowIfDisposed();
			return this.algorithmName;
		}
	}


	/// <summary>
	/// Gets the size of the asymmetric key in bits.
	/// </summary>
	public virtual int KeySize
	{
		get
		{
			ThrowIfDisposed();
			return this.keySize;
		}
	}


	/// <summary>
	/// Converts the key between its native and structured forms.
	/// </summary>
	public virtual IKeyCodec Formatter
	{
		get
		{
			ThrowIfDisposed();
			return formatter;
		}
	}


	protected virtual bool IsPrivateKeyReady
	{
		get
		{
			ThrowIfDisposed();
			return privateKeyReady;
		}
		private set
		{
			ThrowIfDisposed();
			this.privateKeyReady = value;
		}
	}


	protected virtual bool IsPublicKeyReady
	{
		get
		{
			ThrowIfDisposed();
			return publicKeyReady;
		}
		private set
		{
			ThrowIfDisposed();
			this.publicKeyReady = value;
		}
	}


	/// <summary>
	/// Key backup data.
	/// </summary>
	protected virtual byte[] KeyData
	{
		get
		{
			ThrowIfDisposed();
			return keyData;
		}
		set
		{
			ThrowIfDisposed();
			this.keyData = value;
		}
	}


	/// <summary>
	/// Imports the public key.
	/// </summary>
	/// <param name="data">Native public key data.</param>
	public virtual void ImportKey(byte[] data)
	{
		ThrowIfDisposed();
		// Import is allowed only on an empty instance. A key that was loaded or generated, even
		// one generated implicitly by an earlier operation, makes this throw.
		if (IsReady())
			ThrowAlreadyInitialized();

		ReplaceKeyData(data);
	}


	/// <summary>
	/// Imports the private key.
	/// </summary>
	/// <param name="data">Native private key data.</param>
	public virtual void LoadPrivateKey(byte[] data)
	{
		ThrowIfDisposed();
		if (IsReady())
			ThrowAlreadyInitialized();

		ImportNativeKey(data);
		// The clone keeps KeyData apart from the caller's array, so later changes to that array do
		// not reach KeyData. ImportNativeKey runs first, so rejected data is never stored.
		this.KeyData = (byte[])data.Clone();
		// Sets both flags, so EnsureReady accepts this key for private operations without
		// generating a new one.
		MarkReady();
	}


	/// <summary>
	/// Imports the private key.
	/// </summary>
	/// <param name="data">The private key.</param>
	public virtual void LoadPrivateKey(PrivateKeyInfo data)
	{
		ThrowIfDisposed();
		// The structured key is encoded to the native blob format by the algorithm's codec, then
		// follows the same path as a raw import.
		byte[] encodedData = Formatter.EncodePrivateKey(data);
		LoadPrivateKey(encodedData);
	}


	public virtual bool CanHandleRequest(HashSpec spec)
	{
		return false;
	}


	/// <summary>
	/// Releases all resources allocated by the current instance.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		// The flag is set only after Dispose(true) returns, so the override can still use the
		// guarded properties while it cleans up.
		disposed = true;
	}


	/// <summary>
	/// Imports the public key.
	/// </summary>
	/// <param name="data">The public key.</param>
	public virtual void ImportKey(PublicKeyInfo data)
	{
		ThrowIfDisposed();
		byte[] importedData = Formatter.EncodePublicKey(data);
		ReplaceKeyData(importedData);
	}


	/// <summary>
	/// Returns the current instance as public key.
	/// </summary>
	public virtual PublicKeyInfo ExportPublicKey()
	{
		ThrowIfDisposed();
		byte[] exportedData = ExportPublicKeyData();
		// ExportPublicKeyData generates a key first if none is loaded, so calling this on a fresh
		// instance returns a new public key.
		return Formatter.DecodePublicKey(exportedData);
	}


	/// <summary>
	/// Returns the current instance as private key.
	/// </summary>
	/// <param name="includePublicKey">Indicates whether to include the public key in the result.</param>
	public virtual PrivateKeyInfo GetPrivateKeyInfo(bool includePublicKey)
	{
		ThrowIfDisposed();
		byte[] exportedData = ExportPrivateKeyData();
		// The private blob is exported, which may generate a key, and is then decoded by the
		// codec.
		return Formatter.DecodePrivateKey(exportedData);
	}


	public virtual CspParameters GetCspParameters()
	{
		ThrowIfDisposed();
		return null;
	}


	protected void ReplaceKeyData(byte[] data)
	{
		// After the import, IsReady returns true, so EnsureNativeKey keeps this handle instead of
		// generating one. IsPublicKeyReady stays false, and EnsureReady checks that flag.
		ImportNativePublicKey(data);
		KeyData = null;
		IsPrivateKeyReady = true;
		IsPublicKeyReady = false;
	}


	/// <summary>
	/// Signs the specified data.
	/// </summary>
	/// <param name="data">The data to sign.</param>
	/// <param name="spec">The signature to create.</param>
	/// <returns>The signature.</returns>
	protected virtual byte[] SignData(byte[] data, SignatureSpec spec)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(11310));
		if (spec == null) throw new ArgumentNullException(StringLookup.GetString(88595));

		// Signing needs a key that passes EnsureReady. On a fresh instance this generates a key
		// pair first.
		EnsureReady();

		using (KeyHandle args = CreateSignatureArgs(spec))
		{
			int bytesWritten;
			// The first pass sends no output buffer and only reports the signature length in
			// bytesWritten. For example, a reported 256 leads to a 256-byte array that the second
			// pass fills.
			uint status = DsaStructures.SignHash(keyHandle, args.Handle, data, data.Length, null, 0, out bytesWritten, args.Flags);
			DsaStructures.ThrowOnError(status);

			byte[] result = new byte[bytesWritten];
			status = DsaStructures.SignHash(keyHandle, args.Handle, data, data.Length, result, result.Length, out bytesWritten, args.Flags);
			DsaStructures.ThrowOnError(status);

			return result;
		}
	}


	/// <summary>
	/// Verifies the specified signature.
	/// </summary>
	/// <param name="data">The data to verify.</param>
	/// <param name="signature">The signature.</param>
	/// <param name="spec">The signature to check.</param>
	/// <returns>
	///   <c>true</c> if the signature is valid; otherwise, <c>false</c>.
	/// </returns>
	protected virtual bool VerifySignature(byte[] data, byte[] signature, SignatureSpec spec)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(11310));
		if (signature == null) throw new ArgumentNullException(StringLookup.GetString(11305));
		if (spec == null) throw new ArgumentNullException(StringLookup.GetString(88595));

		// Verification needs only some key, not the flags EnsureReady checks. An empty instance
		// gets a newly generated key, which no existing signature matches.
		EnsureNativeKey();

		using (KeyHandle args = CreateSignatureArgs(spec))
		{
			uint status = DsaStructures.VerifySignature(keyHandle, args.Handle, data, data.Length, signature, signature.Length, args.Flags);
			// A bad signature or a rejected parameter gives false. Any other status goes through
			// ThrowOnError, and true is returned only when that call returns.
			if (status == InvalidSignatureStatus) return false;
			if (status == InvalidParameterStatus) return false;

			DsaStructures.ThrowOnError(status);
			return true;
		}
	}


	/// <summary>
	/// Exports the private key data.
	/// </summary>
	protected virtual byte[] ExportPrivateKeyData()
	{
		byte[] result = ExportPrivateBlob();
		return result;
	}


	/// <summary>
	/// Exports the public key data.
	/// </summary>
	protected virtual byte[] ExportPublicKeyData()
	{
		EnsureNativeKey();

		// A fresh, empty handle is passed as the export-key argument on both passes.
		DsaStructures.KeyHandle exportKey = new DsaStructures.KeyHandle();
		uint bytesWritten;
		uint status = DsaStructures.ExportKey(keyHandle, exportKey, GetPublicBlobType(), null, 0u, out bytesWritten, 0u);
		DsaStructures.ThrowOnError(status);

		byte[] result = new byte[bytesWritten];
		status = DsaStructures.ExportKey(keyHandle, exportKey, GetPublicBlobType(), result, bytesWritten, out bytesWritten, 0u);
		DsaStructures.ThrowOnError(status);

		return result;
	}


	/// <summary>
	/// Releases unmanaged and - optionally - managed resources
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (keyHandle != null)
				keyHandle.Dispose();
		}
	}


	/// <summary>
	/// Generates a new key pair.
	/// </summary>
	protected virtual void CreateNativeKey()
	{
		using (BcryptAlgorithmHandle algorithm = new BcryptAlgorithmHandle(GetAlgorithmFamily()))
		{
			// Generates a pair of KeySize bits for the descriptor's family. The pair must be
			// finalized before the handle can be used.
			uint status = DsaStructures.GenerateKeyPair((DsaStructures.AlgorithmHandle)algorithm, out keyHandle, KeySize, 0u);
			DsaStructures.ThrowOnError(status);

			status = DsaStructures.FinalizeKeyPair(keyHandle, 0u);
			DsaStructures.ThrowOnError(status);
		}
	}


	/// <summary>
	/// Creates a key agreement with the specified public key.
	/// </summary>
	/// <param name="publicKey">The public key of the other party.</param>
	protected virtual KeyAgreement CreateKeyTransport(PublicKeyInfo publicKey)
	{
		if (publicKey == null) throw new ArgumentNullException(StringLookup.GetString(88638));

		// Makes sure this side has a usable key before it is paired with the peer.
		EnsureReady();

		DsaStructures.KeyHandle peerHandle;
		using (AsymmetricKeyBase peer = Descriptor.CreateInstance())
		{
			peer.ImportKey(publicKey);
			// Takes ownership of the peer's native handle and clears the peer's field, so
			// disposing the temporary peer does not release the handle passed to KeyPairHandle.
			peerHandle = peer.keyHandle;
			peer.keyHandle = null;
		}

		return new KeyPairHandle(keyHandle, peerHandle);
	}


	/// <summary>
	/// Decrypts the specified data.
	/// </summary>
	protected virtual byte[] Decrypt(byte[] data, HashSpec spec)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(92992));

		// An empty input returns an empty array without any native call, and so without checking
		// or generating a key.
		if (data.Length == 0)
			return new byte[0];

		DsaStructures.NativeOperation operation = new DsaStructures.NativeOperation(DsaStructures.Decrypt);
		return Transform(data, spec, operation);
	}


	protected byte[] SignHashAlternate(byte[] data, HashSpec spec)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(92992));

		if (data.Length == 0)
			return new byte[0];

		// Runs the same padded transform as Decrypt, but with the native encrypt operation.
		DsaStructures.NativeOperation operation = new DsaStructures.NativeOperation(DsaStructures.Encrypt);
		return Transform(data, spec, operation);
	}


	/// <summary>
	/// Imports the private key into a native handle.
	/// </summary>
	protected virtual void ImportNativeKey(byte[] data)
	{
		using (BcryptAlgorithmHandle algorithm = new BcryptAlgorithmHandle(GetAlgorithmFamily()))
		{
			// The private blob type comes from KeyParameters.Variant, while the public import uses
			// KeyParameters.Name.
			uint status = DsaStructures.ImportKeyPair((DsaStructures.AlgorithmHandle)algorithm, emptyKeyHandle, GetPrivateImportBlobType(), out keyHandle, data, data.Length, 0u);
			DsaStructures.ThrowOnError(status);
		}
	}


	private byte[] Transform(byte[] data, HashSpec spec, DsaStructures.NativeOperation operation)
	{
		if (spec.HashId == UnsupportedEncryptionHash)
			throw new CryptographicException(StringLookup.GetString(88619));

		bool useOaep = spec.Kind == PaddingMode3.Oaep;

		ManagedHashKey paddingInfo;
		if (useOaep)
		{
			// OAEP is accepted only when both hash identifiers in the spec match. Any other
			// padding kind uses PKCS#1 flags with no padding info.
			if (spec.SecondHashId != spec.HashId)
				throw new CryptographicException(StringLookup.GetString(84693));

			paddingInfo = new ManagedHashKey(spec.HashId, spec.Key);
		}
		else
		{
			paddingInfo = null;
		}

		// A null resource is allowed in a using statement and is simply not disposed, so the
		// PKCS#1 path needs no separate branch.
		using (paddingInfo)
		{
			DsaStructures.KeyReference paddingReference = paddingInfo == null
				? new DsaStructures.KeyReference(IntPtr.Zero)
				: (DsaStructures.KeyReference)paddingInfo;
			uint flags = useOaep ? PaddingOaep : PaddingPkcs1;

			int bytesWritten;
			// The first pass has no output buffer and only sizes the result. The second pass
			// writes exactly bytesWritten bytes into the new array.
			uint status = operation(keyHandle, data, data.Length, paddingReference, null, 0, null, 0, out bytesWritten, flags);
			DsaStructures.ThrowOnError(status);

			byte[] result = new byte[bytesWritten];
			status = operation(keyHandle, data, data.Length, paddingReference, null, 0, result, bytesWritten, out bytesWritten, flags);
			DsaStructures.ThrowOnError(status);

			return result;
		}
	}


	/// <summary>
	/// Imports the public key into a native handle.
	/// </summary>
	protected virtual void ImportNativePublicKey(byte[] data)
	{
		using (BcryptAlgorithmHandle algorithm = new BcryptAlgorithmHandle(GetAlgorithmFamily()))
		{
			uint status = DsaStructures.ImportKeyPair((DsaStructures.AlgorithmHandle)algorithm, emptyKeyHandle, GetPublicImportBlobType(), out keyHandle, data, data.Length, 0u);
			DsaStructures.ThrowOnError(status);
		}
	}


	/// <summary>
	/// Makes sure that a key usable for private operations is loaded.
	/// </summary>
	protected virtual void EnsureReady()
	{
		// Fast path: some key is loaded and marked public-ready. Otherwise a key is generated if
		// none exists, and the public flag is checked again.
		if (IsReady() && IsPublicKeyReady)
			return;

		EnsureNativeKey();
		// This throws when a key exists but IsPublicKeyReady is false, which is the state
		// ReplaceKeyData leaves.
		if (!IsPublicKeyReady)
			throw new InvalidOperationException(StringLookup.GetString(8856));
	}


	/// <summary>
	/// Generates a key if none is loaded.
	/// </summary>
	protected virtual void EnsureNativeKey()
	{
		ThrowIfDisposed();
		if (IsReady())
			return;

		// Generation marks both flags, so later calls return early.
		CreateNativeKey();
		MarkReady();
	}


	/// <summary>
	/// Indicates whether some key is loaded.
	/// </summary>
	protected virtual bool IsReady()
	{
		ThrowIfDisposed();
		return IsPrivateKeyReady || IsPublicKeyReady;
	}


	protected virtual void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().FullName);
	}


	internal static SeekOrigin3 ResolveProvider(string name)
	{
		// Every lookup uses the same fallback setting, so the cache key differs only by name.
		ProviderKey key = new ProviderKey(name, FeatureFlags2.UseFallbackProvider);
		return strengthResolver(key);
	}


	/// <summary>
	/// Returns a value that indicates whether the maximum cipher strength is available.
	/// </summary>
	internal static bool IsProviderAvailable()
	{
		return maxStrengthAvailable.Value;
	}


	/// <summary>
	/// These four getters map each blob direction to a KeyParameters member: private export uses
	/// Algorithm, private import uses Variant, public export uses BaseName and public import uses
	/// Name.
	/// </summary>
	private string GetPrivateBlobType()
	{
		return Descriptor.KeyParameters.Algorithm;
	}


	private string GetPrivateImportBlobType()
	{
		return Descriptor.KeyParameters.Variant;
	}


	private void MarkReady()
	{
		IsPrivateKeyReady = true;
		IsPublicKeyReady = true;
	}


	private string GetPublicBlobType()
	{
		return Descriptor.KeyParameters.BaseName;
	}


	private string GetPublicImportBlobType()
	{
		return Descriptor.KeyParameters.Name;
	}


	private byte[] ExportPrivateBlob()
	{
		EnsureReady();

		DsaStructures.KeyHandle exportKey = new DsaStructures.KeyHandle();
		uint bytesWritten;
		uint status = DsaStructures.ExportKey(keyHandle, exportKey, GetPrivateBlobType(), null, 0u, out bytesWritten, 0u);
		DsaStructures.ThrowOnError(status);

		byte[] result = new byte[bytesWritten];
		status = DsaStructures.ExportKey(keyHandle, exportKey, GetPrivateBlobType(), result, bytesWritten, out bytesWritten, 0u);
		DsaStructures.ThrowOnError(status);

		return result;
	}


	private KeyHandle CreateSignatureArgs(SignatureSpec spec)
	{
		// Default padding passes no info pointer and zero flags. Other schemes wrap a managed info
		// object that KeyHandle disposes after the native call.
		if (spec.KeyType == SignaturePaddingScheme.Default)
			return new KeyHandle(null, IntPtr.Zero, 0u);

		if (spec.SignatureHash == UnsupportedSignatureHash)
			throw new CryptographicException(StringLookup.GetString(88822));

		if (spec.KeyType == SignaturePaddingScheme.Pkcs1)
		{
			ManagedSignatureHash pkcs1Info = new ManagedSignatureHash(spec.SignatureHash);
			return new KeyHandle(pkcs1Info, pkcs1Info.GetInfoPointer(), PaddingPkcs1);
		}

		// For PSS both hashes must match, and OutputLength goes into the padding info.
		if (spec.SignatureHash != spec.DigestHash)
			throw new CryptographicException(StringLookup.GetString(84468));

		ManagedSignatureKey pssInfo = new ManagedSignatureKey(spec.SignatureHash, spec.OutputLength);
		return new KeyHandle(pssInfo, pssInfo.GetInfoPointer(), PaddingPss);
	}


	private AlgorithmName GetAlgorithmFamily()
	{
		return Descriptor.Family;
	}


	private static void ThrowAlreadyInitialized()
	{
		throw new InvalidOperationException(StringLookup.GetString(88706));
	}


	private static SeekOrigin3 ResolveStrength(ProviderKey key)
	{
		// When the strength check is switched off, every name resolves to Unsupported, and the
		// cached result stays that way for that key.
		if (!FeatureFlags2.CheckCipherStrength)
			return SeekOrigin3.Unsupported;

		string name = key.ProviderName;
		PublicKeyAlgorithm algorithm = PublicKeyAlgorithm.GetByName(name);
		if (algorithm == null || !algorithm.IsEnabled)
			return SeekOrigin3.Unsupported;

		// Names with a specific prefix are Restricted when the one-time maximum-strength check
		// failed. Looking at that flag may run CheckMaxStrength here.
		if (name.StartsWith(StringLookup.GetString(88749), StringComparison.Ordinal) && !maxStrengthAvailable.Value)
			return SeekOrigin3.Restricted;

		return SeekOrigin3.Supported;
	}


	private static bool CheckMaxStrength()
	{
		// A missing or disabled algorithm counts as unavailable, without trying any native work.
		PublicKeyAlgorithm algorithm = PublicKeyAlgorithm.GetByName(StringLookup.GetString(20610));
		if (algorithm == null || !algorithm.IsEnabled)
			return false;

		try
		{
			// Two independent instances are built. The second one's exported public key is used to
			// create an agreement from the first, and key material is derived from it.
			using (RsaPublicKeyAlgorithm key = new RsaPublicKeyAlgorithm(algorithm))
			using (RsaPublicKeyAlgorithm key2 = new RsaPublicKeyAlgorithm(algorithm))
			{
				PublicKeyInfo info = key2.ExportPublicKey();
				using (KeyAgreement agreement = key.CreateEncryptor(info))
				{
					HashRequest request = new HashRequest();
					request.AlgorithmName = StringLookup.GetString(88743);
					agreement.DeriveKeyMaterial(request);
					return true;
				}
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
	}


	/// <summary>
	/// Cache key for strengthResolver, with value equality over the name and the fallback flag.
	/// </summary>
	private class ProviderKey : IEquatable<ProviderKey>
	{
		private string providerName;
		private bool useFallback;

		public ProviderKey(string providerName, bool useFallback)
		{
			ProviderName = providerName;
			UseFallback = useFallback;
		}

		public string ProviderName
		{
			get { return providerName; }
			set { providerName = value; }
		}

		public bool UseFallback
		{
			get { return useFallback; }
			set { useFallback = value; }
		}

		public bool Equals(ProviderKey other)
		{
			if (ReferenceEquals(null, other))
				return false;
			if (ReferenceEquals(this, other))
				return true;

			return string.Equals(ProviderName, other.ProviderName) && UseFallback == other.UseFallback;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			if (obj.GetType() != GetType())
				return false;

			return Equals((ProviderKey)obj);
		}

		public override int GetHashCode()
		{
			// Mixes the name's hash with the flag's hash. For example, a null name with the flag
			// true gives 0 * 397 ^ 1, which is 1.
			return ((ProviderName != null ? ProviderName.GetHashCode() : 0) * 397) ^ UseFallback.GetHashCode();
		}

		public static bool operator ==(ProviderKey left, ProviderKey right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(ProviderKey left, ProviderKey right)
		{
			return !Equals(left, right);
		}
	}


	/// <summary>
	/// Pairs a native padding-info pointer and its flags with the managed object that owns the
	/// pointer. The owner must stay alive until the native call that uses Handle returns.
	/// </summary>
	private class KeyHandle : IDisposable
	{
		private uint flags;
		private IntPtr handle;
		private IDisposable owner;

		public KeyHandle(IDisposable owner, IntPtr handle, uint flags)
		{
			Owner = owner;
			Handle = handle;
			Flags = flags;
		}

		public uint Flags
		{
			get { return flags; }
			private set { flags = value; }
		}

		public IntPtr Handle
		{
			get { return handle; }
			private set { handle = value; }
		}

		private IDisposable Owner
		{
			get { return owner; }
			set { owner = value; }
		}

		public void Dispose()
		{
			// With no owner the pointer is already zero and nothing needs releasing. After a
			// release the owner is cleared, so a second Dispose does nothing.
			if (Owner == null)
				return;

			Owner.Dispose();
			Owner = null;
			Handle = IntPtr.Zero;
		}
	}
}
