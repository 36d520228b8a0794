/*
 * Adapts an arbitrary object returned by a registered resolver into a key that signs, verifies,
 * exports and derives shared secrets by invoking that object's methods through reflection.
 * ReflectionKeyLoader holds one source object and wraps it in a new ReflectionKey for each
 * private, public or new key it creates, so every key from one loader drives the same object.
 * Method lookups come from a per-type ReflectionMethodCache, and each invocation goes through
 * CallProvider, which rejects disposed keys and missing methods before invoking. Before they reach
 * the source, hashes are resized by AdjustHash to the digest size of the key's own hash algorithm.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Implements asymmetric key based on an external key provider.
/// </summary>
internal class ReflectionKey : IKeyAlgorithm, ISignatureAlgorithm, IHashSignatureAlgorithm, IHashComputer, IKeyExporter, IKeyBlobProvider, IDisposable
{
	/// <summary>
	/// Gets the algorithm name.
	/// </summary>
	public string AlgorithmName => _keyAlgorithmName;

	/// <summary>
	/// Gets the size of the key (in bits).
	/// </summary>
	public int KeySize => _keySize;

	/// <summary>
	/// Gets the asymmetric key algorithm identifier.
	/// </summary>
	public AsymmetricKeyAlgorithmId KeyAlgorithm => _keyAlgorithmId;

	string IKeyAlgorithm.Name => _keyAlgorithmName;

	AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId => _keyAlgorithmId;

	/// <summary>
	/// The blob is whatever the source's public-key getter returns, passed through unchanged.
	/// </summary>
	byte[] IKeyBlobProvider.GetKeyBlob() => GetPublicKeyBytes();

	#region Construction 
	private ReflectionKey(string keyAlgorithmName, object sourceKey)
	{
		if (sourceKey == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(35934));
		}

		if (keyAlgorithmName == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(82892));
		}

		string curveName;
		int fieldSize;
		int orderSize;
		// TryGetCurveParameters replaces keyAlgorithmName with its own output and fills in the
		// algorithm id, key size and hash id; an unrecognised name throws ArgumentException.
		if (!AlgorithmNames.TryGetCurveParameters(keyAlgorithmName, out keyAlgorithmName, out _keyAlgorithmId,
			out curveName, out _keySize, out fieldSize, out orderSize, out _hashAlgorithmId))
		{
			throw new ArgumentException(StringLookup.GetString(82942), StringLookup.GetString(82892));
		}

		_keyAlgorithmName = keyAlgorithmName;
		this._sourceKey = sourceKey;

		// The cache is shared per source type, so the reflection lookups run once per type.
		// Building it throws NotSupportedException when the type lacks a method the cache
		// requires, such as the parameter setter or either key-bytes getter.
		_methodInfo = ReflectionMethodCache.GetOrCreate(sourceKey.GetType());
	}

	/// <summary>
	/// Releases the resources used by the instance.
	/// </summary>
	public void Dispose()
	{
		if (_isDisposed)
		{
			return;
		}

		// The flag is set before the source's dispose method runs, so if that method throws, this
		// key still counts as disposed and a second Dispose returns early. From here on,
		// CallProvider rejects every call with ObjectDisposedException.
		_isDisposed = true;

		// might have been never assigned
		if (_methodInfo.DisposeMethod != null)
		{
			// source key is possibly of a different type that defines dispose method, but do not inherits IDisposable
			_methodInfo.DisposeMethod.Invoke(_sourceKey, new object[0]);
		}
	}

	private object CallProvider(MethodBase provider, string methodDescription, params object[] parameters)
	{
		// The checks run in this order: a disposed key throws ObjectDisposedException, a method
		// the source type lacks throws NotSupportedException naming methodDescription, and
		// otherwise InvokeSafely runs the method and rethrows any exception from inside the source
		// as a CryptographicException.
		if (_isDisposed)
		{
			throw new ObjectDisposedException(StringLookup.GetString(82914));
		}

		if (provider == null)
		{
			string message = StringLookup.GetString(82825);
			throw new NotSupportedException(StringUtilities.Format(message, new object[] { methodDescription }));
		}

		return _methodInfo.InvokeSafely(_sourceKey, provider, parameters);
	}

	private void CallSetParameters(byte[] parameterOctets)
	{
		CallProvider(_methodInfo.SetParametersMethod, StringLookup.GetString(85080), parameterOctets);
	}

	private void CallSetPrivateKey(byte[] privateKeyOctets)
	{
		// The cache treats the set-private-key method as optional, so on a source without one this
		// throws NotSupportedException.
		CallProvider(_methodInfo.SetPrivateKeyMethod, StringLookup.GetString(85065), privateKeyOctets);
	}

	private void CallSetPublicKey(byte[] encodedPublicKey)
	{
		CallProvider(_methodInfo.SetPublicKeyMethod, StringLookup.GetString(85056), encodedPublicKey);
	}

	/// <summary>
	/// Gets the public key.
	/// </summary>
	public byte[] GetPublicKeyBytes()
	{
		return (byte[])CallProvider(_methodInfo.GetPublicKeyBytesMethod, StringLookup.GetString(85106));
	}

	/// <summary>
	/// Gets the private key.
	/// </summary>
	public byte[] GetPrivateKeyBytes()
	{
		return (byte[])CallProvider(_methodInfo.GetPrivateKeyBytesMethod, StringLookup.GetString(85093));
	}

	public PublicKeyInfo ExportPublicKey()
	{
		var algorithm = AlgorithmNames.GetAlgorithmIdentifier(AlgorithmName);
		var key = GetPublicKeyBytes();
		return new PublicKeyInfo(algorithm, key);
	}

	public PrivateKeyInfo GetPrivateKeyInfo(bool includeCurveName)
	{
		// The encoding depends on the algorithm OID. One OID wraps the private bytes in an octet
		// string and also exports the public key. ECDsa or ECDH keys under any OID other than a
		// second specific one are encoded as an EC private key. Otherwise the raw bytes pass
		// through with no public key.
		var algorithm = AlgorithmNames.GetAlgorithmIdentifier(_keyAlgorithmName);
		var privateKey = GetPrivateKeyBytes();
		byte[] publicKey = null;

		string oid = algorithm.Oid.Value;
		if (oid != null && oid == StringLookup.GetString(20780))
		{
			privateKey = new OctetStringValue(privateKey).EncodeToBytes();
			publicKey = GetPublicKeyBytes();
		}
		else if ((oid == null || oid != StringLookup.GetString(8308))
			&& (_keyAlgorithmId == AsymmetricKeyAlgorithmId.ECDsa || _keyAlgorithmId == AsymmetricKeyAlgorithmId.ECDH))
		{
			privateKey = AlgorithmInfo.EncodeEcPrivateKey(privateKey, AlgorithmName);
		}

		return new PrivateKeyInfo(algorithm, privateKey, publicKey, _keyAlgorithmId);
	}

	/// <summary>
	/// Gets the cryptographic service provider (CSP) parameters.
	/// </summary>
	public CspParameters GetCspParameters()
	{
		return null;
	}

	#endregion // construction

	#region Signing

	public bool CanHandleSignature(SignatureSpec spec)
	{
		return spec.KeyType == SignaturePaddingScheme.Default;
	}

	/// <summary>
	/// Signs the specified hash.
	/// </summary>
	/// <param name="data">The hash to be signed.</param>
	/// <param name="spec">The signature specification.</param>
	/// <returns>Returns the resulting signature.</returns>
	public byte[] Sign(byte[] data, SignatureSpec spec)
	{
		// A missing hash-signing method is reported as a CryptographicException before the padding
		// is even checked; only the Default scheme is accepted, as in CanHandleSignature.
		if (_methodInfo.SignHashMethod == null)
		{
			throw new CryptographicException(StringLookup.GetString(85015));
		}

		if (spec.KeyType != SignaturePaddingScheme.Default)
		{
			throw new CryptographicException(StringLookup.GetString(85029));
		}

		// The hash must have the requested algorithm's length, and it is then resized to the key's
		// own digest size before signing.
		data = AdjustHash(data, AlgorithmNames.ToHashAlgorithmId(spec.SignatureHash));

		return (byte[])CallProvider(_methodInfo.SignHashMethod, StringLookup.GetString(85233), data);
	}

	/// <summary>
	/// Verifies the specified signature.
	/// </summary>
	/// <param name="data">The signed hash.</param>
	/// <param name="signature">The signature.</param>
	/// <param name="spec">The signature specification.</param>
	/// <returns>true if the provided signature is valid; otherwise false.</returns>
	public bool VerifyHash(byte[] data, byte[] signature, SignatureSpec spec)
	{
		// This uses the same checks, in the same order, as Sign; both the adjusted hash and the
		// signature are handed to the source.
		if (_methodInfo.VerifyHashMethod == null)
		{
			throw new CryptographicException(StringLookup.GetString(85224));
		}

		if (spec.KeyType != SignaturePaddingScheme.Default)
		{
			throw new CryptographicException(StringLookup.GetString(85029));
		}

		data = AdjustHash(data, AlgorithmNames.ToHashAlgorithmId(spec.SignatureHash));

		return (bool)CallProvider(_methodInfo.VerifyHashMethod, StringLookup.GetString(85159), data, signature);
	}

	/// <summary>
	/// Signs the specified data.
	/// </summary>
	/// <param name="data">The data to be signed.</param>
	/// <param name="hashAlgorithmId">The hash algorithm identifier.</param>
	/// <returns>Returns the resulting signature.</returns>
	public byte[] SignData(byte[] data, HashingAlgorithmId hashAlgorithmId)
	{
		// The source signs the data itself only when it has a data-signing method and the
		// requested hash is the key's own. Any other hash is computed here, resized and signed as
		// a hash; a source without a hash-signing method then fails with NotSupportedException
		// from CallProvider rather than the CryptographicException that Sign raises.
		if (_methodInfo.SignDataMethod != null && hashAlgorithmId == this._hashAlgorithmId)
		{
			return (byte[])CallProvider(_methodInfo.SignDataMethod, StringLookup.GetString(85340), data);
		}

		byte[] hash = ComputeAdjustedHash(data, hashAlgorithmId);
		return (byte[])CallProvider(_methodInfo.SignHashMethod, StringLookup.GetString(85233), hash);
	}

	/// <summary>
	/// Verifies the specified signature.
	/// </summary>
	/// <param name="data">The signed data.</param>
	/// <param name="hashAlgorithmId">The hash algorithm identifier.</param>
	/// <param name="signature">The signature.</param>
	/// <returns>true if the provided signature indicates the data was correctly signed with that hash algorithm; otherwise false.</returns>
	public bool VerifyData(byte[] data, HashingAlgorithmId hashAlgorithmId, byte[] signature)
	{
		// Mirrors SignData: the source verifies the data directly only for the key's own hash;
		// otherwise the hash is computed locally and checked through the hash-verification method.
		if (_methodInfo.VerifyDataMethod != null && hashAlgorithmId == this._hashAlgorithmId)
		{
			return (bool)CallProvider(_methodInfo.VerifyDataMethod, StringLookup.GetString(85328), data, signature);
		}

		byte[] hash = ComputeAdjustedHash(data, hashAlgorithmId);
		return (bool)CallProvider(_methodInfo.VerifyHashMethod, StringLookup.GetString(85159), hash, signature);
	}
	#endregion

	#region Shared secret

	public byte[] EncryptAndReverse(byte[] data)
	{
		// Null means the source has no shared-secret method. CallProvider raises
		// NotSupportedException only for a missing method; exceptions thrown inside the source
		// arrive as CryptographicException, and a disposed key raises ObjectDisposedException, and
		// neither is caught here.
		try
		{
			return (byte[])CallProvider(_methodInfo.SharedSecretMethod, StringLookup.GetString(85314), data);
		}
		catch (NotSupportedException)
		{
			return null;
		}
	}
	#endregion

	#region Helpers

	private byte[] ComputeAdjustedHash(byte[] bytes, HashingAlgorithmId hashId)
	{
		byte[] hashed = HashComputer2.ComputeHash(hashId, bytes);
		hashed = AdjustHash(hashed, hashId);
		return hashed;
	}

	private byte[] AdjustHash(byte[] bytes, HashingAlgorithmId hashId)
	{
		// An unknown digest size reads as 0 and is rejected. A default hashId means the key's own
		// hash, so only the length checks apply.
		int keyHashSize = HashComputer2.GetDigestSize(this._hashAlgorithmId).GetValueOrDefault();
		int hashSize = hashId == default(HashingAlgorithmId) ? keyHashSize : HashComputer2.GetDigestSize(hashId).GetValueOrDefault();

		if (keyHashSize == 0 || hashSize == 0)
		{
			throw new CryptographicException(AlgorithmNames.GetDisplayName(hashId) + StringLookup.GetString(85275));
		}

		if (bytes.Length != hashSize)
		{
			throw new CryptographicException(StringLookup.GetString(85362) + AlgorithmNames.GetDisplayName(hashId) + StringLookup.GetString(18389));
		}

		// Digests shorter than 20 bytes are refused even when both sizes match.
		if (hashSize < 20)
		{
			throw new CryptographicException(AlgorithmNames.GetDisplayName(hashId) + StringLookup.GetString(85275));
		}

		if (keyHashSize == hashSize)
		{
			return bytes;
		}

		byte[] hashed;
		// Example: with a 32-byte key digest, a 20-byte hash is copied at offset 12, giving 12
		// leading zero bytes; a 48-byte hash falls through below and keeps only its first 32
		// bytes.
		if (keyHashSize > hashSize)
		{
			hashed = new byte[keyHashSize];
			bytes.CopyTo(hashed, keyHashSize - hashSize);
			return hashed;
		}

		hashed = new byte[keyHashSize];
		Array.Copy(bytes, 0, hashed, 0, keyHashSize);
		return hashed;
	}
	#endregion

	#region Static constructor

	internal static IKeyFactory CreateLoader(string keyAlgorithmName, object sourceKey)
	{
		return new ReflectionKeyLoader(keyAlgorithmName, sourceKey);
	}

	private class ReflectionKeyLoader : IKeyFactory
	{
		public ReflectionKeyLoader(string keyAlgorithmName, object sourceKey)
		{
			// Only the source object is checked here; a null name passes and fails later, in the
			// ReflectionKey constructor, on every create call.
			if (sourceKey == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(85301));
			}

			// Runs once per loader, before any key is created from it.
			FeatureFlags2.RegisterAssembly(sourceKey.GetType().Assembly);
			_algorithmName = keyAlgorithmName;
			_sourceKey = sourceKey;
		}

		IKeyAlgorithm IKeyFactory.CreatePrivateKey(PrivateKeyInfo privateKeyInfo)
		{
			// Key material is set on the loader's single source object, which every earlier key
			// from this loader also uses.
			ReflectionKey key = new ReflectionKey(_algorithmName, _sourceKey);
			string oid = privateKeyInfo.KeyAlgorithm.Oid.Value;

			// For the first OID, the raw bytes go to the optional set-private-key method. The
			// second OID strips the octet string that GetPrivateKeyInfo adds and passes its
			// content as parameters. Any other OID passes the raw bytes as parameters.
			if (oid != null && oid == StringLookup.GetString(8308))
			{
				var octets = privateKeyInfo.GetPrivateKeyBytes();
				key.CallSetPrivateKey(octets);
			}
			else if (oid != null && oid == StringLookup.GetString(20780))
			{
				var octets = privateKeyInfo.GetPrivateKeyBytes();
				var parameters = OctetStringValue.Decode(octets).Content;
				key.CallSetParameters(parameters);
			}
			else
			{
				byte[] octets = privateKeyInfo.GetPrivateKeyBytes();
				key.CallSetParameters(octets);
			}

			return key;
		}

		IKeyAlgorithm IKeyFactory.CreatePublicKey(PublicKeyInfo publicKeyInfo)
		{
			byte[] publicKey = publicKeyInfo.GetKeyBytes();
			var key = new ReflectionKey(_algorithmName, _sourceKey);
			key.CallSetPublicKey(publicKey);
			return key;
		}

		IKeyAlgorithm IKeyFactory.CreateNewKey()
		{
			ReflectionKey key = new ReflectionKey(_algorithmName, _sourceKey);
			// The returned bytes are discarded; the call only runs the source's public-key getter,
			// so a failure there surfaces at creation rather than at first use.
			key.GetPublicKeyBytes();
			return key;
		}

		private readonly string _algorithmName;
		private readonly object _sourceKey;
	}
	#endregion

	#region Private data

	private readonly string _keyAlgorithmName;
	/// <summary>
	/// The key's own hash, set by TryGetCurveParameters. It decides when SignData and VerifyData
	/// call the source directly, and it sets the digest size that AdjustHash resizes to.
	/// </summary>
	private readonly HashingAlgorithmId _hashAlgorithmId;
	private readonly int _keySize;
	private readonly AsymmetricKeyAlgorithmId _keyAlgorithmId;
	private readonly ReflectionMethodCache _methodInfo;
	/// <summary>
	/// This is the same object the loader holds, stored by reference.
	/// </summary>
	private readonly object _sourceKey;

	/// <summary>
	/// Set only by Dispose and never cleared.
	/// </summary>
	private bool _isDisposed;
	#endregion
}
