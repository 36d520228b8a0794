/*
 * Presents a certificate's public key and an optional native private key as one key object.
 * Encryption, verification and public export go to the public key, while signing, decryption and
 * private export go to the CryptoKeyBase. For RSA only, when the primary object reports it cannot
 * handle a request, a substitute key is built from exported key info through a managed, source or
 * platform factory and cached in the fields below. The wrapper disposes every key it holds,
 * including both keys passed to the constructor. The CanHandle methods always answer true because
 * the substitute is picked at call time.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal sealed class KeyFallbackWrapper : IKeyAlgorithm, ISignatureAlgorithm, IKeyCipher, IKeyExporter, IDisposable
{
	private readonly IKeyAlgorithm _publicKey;

	private readonly AsymmetricKeyAlgorithmId _algorithmId;

	private readonly CryptoKeyBase _privateKey;

	private IKeyAlgorithm _cachedPublicKey;

	private IKeyAlgorithm _cachedPrivateKey;

	/// <summary>
	/// Platform-loaded keys serve only MD5SHA1 signatures with PKCS#1 padding.
	/// </summary>
	private IKeyAlgorithm _platformPublicKey;

	private IKeyAlgorithm _platformPrivateKey;

	private bool _disposed;

	public KeyFallbackWrapper(IKeyAlgorithm publicKey, CryptoKeyBase privateKey)
	{
		if (publicKey == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(85403));
		}
		_publicKey = publicKey;
		_algorithmId = publicKey.AlgorithmId;
		_privateKey = privateKey;
	}

	/// <summary>
	/// Guards every private operation, so public-only wrappers built by CreateCertificateKey fail
	/// here.
	/// </summary>
	private void EnsurePrivateKey()
	{
		if (_privateKey == null)
		{
			throw new CryptographicException(StringLookup.GetString(8856));
		}
	}

	public string AlgorithmName
	{
		get
		{
			return _publicKey.Name;
		}
	}

	public int KeySize
	{
		get
		{
			return _publicKey.KeySize;
		}
	}

	public AsymmetricKeyAlgorithmId AlgorithmId2
	{
		get
		{
			return _algorithmId;
		}
	}

	string IKeyAlgorithm.Name
	{
		get
		{
			return AlgorithmName;
		}
	}

	AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId
	{
		get
		{
			return AlgorithmId2;
		}
	}

	bool IKeyCipher.CanHandleRequest(HashSpec spec)
	{
		return true;
	}

	/// <summary>
	/// A null fallback, as for non-RSA keys or non-OAEP padding, means the public key is used as
	/// is. A public key that is not a cipher, with no fallback, throws.
	/// </summary>
	byte[] IKeyCipher.Encrypt(byte[] input, HashSpec spec)
	{
		IKeyCipher cipher = GetEncryptFallback(spec);
		if (cipher == null)
		{
			cipher = _publicKey as IKeyCipher;
		}
		if (cipher == null)
		{
			throw new CryptographicException(StringLookup.GetString(97264));
		}
		return cipher.Encrypt(input, spec);
	}

	/// <summary>
	/// EnsurePrivateKey must run first because GetDecryptFallback dereferences _privateKey.
	/// </summary>
	byte[] IKeyCipher.Decrypt(byte[] input, HashSpec spec)
	{
		EnsurePrivateKey();
		IKeyCipher cipher = GetDecryptFallback(spec);
		if (cipher != null)
		{
			return cipher.Decrypt(input, spec);
		}
		return _privateKey.Decrypt(input, spec);
	}

	bool ISignatureAlgorithm.CanHandleSignature(SignatureSpec spec)
	{
		return true;
	}

	byte[] ISignatureAlgorithm.Sign(byte[] hash, SignatureSpec spec)
	{
		EnsurePrivateKey();
		ISignatureAlgorithm signer = GetSignFallback(spec);
		if (signer != null)
		{
			return signer.Sign(hash, spec);
		}
		return _privateKey.Sign(hash, spec);
	}

	bool ISignatureAlgorithm.VerifyHash(byte[] hash, byte[] signature, SignatureSpec spec)
	{
		ISignatureAlgorithm verifier = GetVerifyFallback(spec);
		if (verifier == null)
		{
			verifier = _publicKey as ISignatureAlgorithm;
		}
		if (verifier == null)
		{
			throw new CryptographicException(StringLookup.GetString(97264));
		}
		return verifier.VerifyHash(hash, signature, spec);
	}

	PublicKeyInfo IKeyExporter.ExportPublicKey()
	{
		IKeyExporter exporter = _publicKey as IKeyExporter;
		if (exporter != null)
		{
			return exporter.ExportPublicKey();
		}
		throw new CryptographicException(StringLookup.GetString(97264));
	}

	PrivateKeyInfo IKeyExporter.GetPrivateKeyInfo(bool allowExport)
	{
		EnsurePrivateKey();
		return _privateKey.GetPrivateKeyInfo(allowExport);
	}

	CspParameters IKeyExporter.GetCspParameters()
	{
		EnsurePrivateKey();
		return _privateKey.GetCspParameters();
	}

	private IKeyCipher GetDecryptFallback(HashSpec spec)
	{
		if (_algorithmId != AsymmetricKeyAlgorithmId.RSA)
		{
			return null;
		}
		if (_privateKey.CanHandleRequest(spec))
		{
			return null;
		}
		return GetFallbackPrivateKey(spec) as IKeyCipher;
	}

	/// <summary>
	/// Returns null whenever the native key can already sign. MD5SHA1 goes to the platform key only
	/// with PKCS#1 padding, and otherwise back to the native key. Any other hash goes to the cached
	/// fallback, and a factory that yields no key also sends Sign back to the native key.
	/// </summary>
	private ISignatureAlgorithm GetSignFallback(SignatureSpec spec)
	{
		if (_algorithmId != AsymmetricKeyAlgorithmId.RSA)
		{
			return null;
		}
		if (_privateKey.CanHandleSignature(spec))
		{
			return null;
		}
		if (spec.SignatureHash == SignatureHashAlgorithm.MD5SHA1)
		{
			if (spec.KeyType != SignaturePaddingScheme.Pkcs1)
			{
				return null;
			}
			return GetPlatformPrivateKey() as ISignatureAlgorithm;
		}
		return GetFallbackPrivateKey(spec) as ISignatureAlgorithm;
	}

	/// <summary>
	/// Export is permitted unless FeatureFlags2.PrivateKeyExportDisabled is set. Any failure to
	/// read the key info is rethrown as a CryptographicException naming the provider, while a
	/// missing factory yields null.
	/// </summary>
	private static IKeyAlgorithm LoadPrivateKey(CryptoKeyBase key, Func<string, IKeyFactory> getFactory, string providerName)
	{
		PrivateKeyInfo keyInfo;
		try
		{
			bool allowExport = !FeatureFlags2.PrivateKeyExportDisabled;
			keyInfo = key.GetPrivateKeyInfo(allowExport);
		}
		catch (Exception ex)
		{
			throw new CryptographicException(StringLookup.GetString(85384) + providerName + StringLookup.GetString(85592), ex);
		}
		string algorithmName = keyInfo.GetSignatureAlgorithmName();
		IKeyFactory factory = getFactory(algorithmName);
		if (factory == null)
		{
			return null;
		}
		return factory.CreatePrivateKey(keyInfo);
	}

	/// <summary>
	/// If spec requires a managed key, the cached key is reused only when it is already ManagedRsa;
	/// otherwise a managed key is loaded, and the old cached key is disposed and replaced. A plain
	/// request loads from the source only when the cache is empty. For example, a first plain
	/// request caches a source key, a later managed request disposes it and caches a ManagedRsa,
	/// and a plain request after that reuses the ManagedRsa. FeatureFlags2.ManagedKeysDisabled
	/// makes managed requests yield null.
	/// </summary>
	private IKeyAlgorithm GetFallbackPrivateKey(IAvailability spec)
	{
		IKeyAlgorithm key = _cachedPrivateKey;
		if (spec.RequiresManaged)
		{
			if (FeatureFlags2.ManagedKeysDisabled)
			{
				return null;
			}
			if (key is ManagedRsa)
			{
				return key;
			}
			key = LoadPrivateKey(_privateKey, ManagedRsa.GetKeyFactory, StringLookup.GetString(85580));
			IDisposable previous = _cachedPrivateKey as IDisposable;
			if (previous != null)
			{
				previous.Dispose();
			}
			_cachedPrivateKey = key;
			return key;
		}
		if (key == null)
		{
			key = LoadPrivateKey(_privateKey, KeyProvider.LoadKeyFromSource, StringLookup.GetString(85572));
			_cachedPrivateKey = key;
		}
		return key;
	}

	private IKeyAlgorithm GetPlatformPrivateKey()
	{
		if (_platformPrivateKey == null)
		{
			_platformPrivateKey = LoadPrivateKey(_privateKey, KeyProvider.LoadKeyFromPlatform, StringLookup.GetString(85623));
		}
		return _platformPrivateKey;
	}

	/// <summary>
	/// Mirrors GetSignFallback but uses the public key; a null result means the public key verifies
	/// directly.
	/// </summary>
	private ISignatureAlgorithm GetVerifyFallback(SignatureSpec spec)
	{
		if (_algorithmId != AsymmetricKeyAlgorithmId.RSA)
		{
			return null;
		}
		ISignatureAlgorithm verifier = _publicKey as ISignatureAlgorithm;
		if (verifier != null && verifier.CanHandleSignature(spec))
		{
			return null;
		}
		if (spec.SignatureHash == SignatureHashAlgorithm.MD5SHA1)
		{
			if (spec.KeyType != SignaturePaddingScheme.Pkcs1)
			{
				return null;
			}
			return GetPlatformPublicKey() as ISignatureAlgorithm;
		}
		return GetFallbackPublicKey(spec) as ISignatureAlgorithm;
	}

	/// <summary>
	/// Only OAEP padding that the public key cannot handle gets a substitute.
	/// </summary>
	private IKeyCipher GetEncryptFallback(HashSpec spec)
	{
		if (_algorithmId != AsymmetricKeyAlgorithmId.RSA)
		{
			return null;
		}
		IKeyCipher cipher = _publicKey as IKeyCipher;
		if (cipher != null && cipher.CanHandleRequest(spec))
		{
			return null;
		}
		if (spec.Kind != PaddingMode3.Oaep)
		{
			return null;
		}
		return GetFallbackPublicKey(spec) as IKeyCipher;
	}

	/// <summary>
	/// Throws when the key is not an IKeyExporter or exports null, attaching the caught exception,
	/// if any, as the inner exception. A missing factory yields null.
	/// </summary>
	private static IKeyAlgorithm LoadPublicKey(IKeyAlgorithm key, Func<string, IKeyFactory> getFactory, string providerName)
	{
		PublicKeyInfo keyInfo = null;
		Exception error = null;
		try
		{
			IKeyExporter exporter = key as IKeyExporter;
			if (exporter != null)
			{
				keyInfo = exporter.ExportPublicKey();
			}
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (keyInfo == null)
		{
			throw new CryptographicException(StringLookup.GetString(85616) + providerName + StringLookup.GetString(85592), error);
		}
		string algorithmName = keyInfo.GetSignatureAlgorithmName();
		IKeyFactory factory = getFactory(algorithmName);
		if (factory == null)
		{
			return null;
		}
		return factory.CreatePublicKey(keyInfo);
	}

	/// <summary>
	/// Follows the same caching rules as GetFallbackPrivateKey, applied to the public key.
	/// </summary>
	private IKeyAlgorithm GetFallbackPublicKey(IAvailability spec)
	{
		IKeyAlgorithm key = _cachedPublicKey;
		if (spec.RequiresManaged)
		{
			if (FeatureFlags2.ManagedKeysDisabled)
			{
				return null;
			}
			if (key is ManagedRsa)
			{
				return key;
			}
			key = LoadPublicKey(_publicKey, ManagedRsa.GetKeyFactory, StringLookup.GetString(85580));
			IDisposable previous = _cachedPublicKey as IDisposable;
			if (previous != null)
			{
				previous.Dispose();
			}
			_cachedPublicKey = key;
			return key;
		}
		if (key == null)
		{
			key = LoadPublicKey(_publicKey, KeyProvider.LoadKeyFromSource, StringLookup.GetString(85572));
			_cachedPublicKey = key;
		}
		return key;
	}

	private IKeyAlgorithm GetPlatformPublicKey()
	{
		if (_platformPublicKey == null)
		{
			_platformPublicKey = LoadPublicKey(_publicKey, KeyProvider.LoadKeyFromPlatform, StringLookup.GetString(85623));
		}
		return _platformPublicKey;
	}

	/// <summary>
	/// Only the first call disposes anything; each held key, cached or not, goes through
	/// TryDispose.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		_disposed = true;
		CoreUtilities.TryDispose(_privateKey);
		CoreUtilities.TryDispose(_publicKey);
		CoreUtilities.TryDispose(_cachedPrivateKey);
		CoreUtilities.TryDispose(_cachedPublicKey);
		CoreUtilities.TryDispose(_platformPrivateKey);
		CoreUtilities.TryDispose(_platformPublicKey);
	}
}
