/*
 * Base for native-backed keys: subclasses supply signing, decryption, export and handle release.
 * Dispose and the finalizer share one release path, and Dispose also suppresses finalization.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal abstract class CryptoKeyBase : IDisposable
{
	private bool _disposed;

	protected CryptoKeyBase()
	{
	}

	public abstract PrivateKeyInfo GetPrivateKeyInfo(bool allowExport);

	public abstract CspParameters GetCspParameters();

	public abstract bool CanHandleSignature(SignatureSpec spec);

	public abstract byte[] Sign(byte[] hash, SignatureSpec spec);

	public abstract bool CanHandleRequest(HashSpec spec);

	public abstract byte[] Decrypt(byte[] data, HashSpec spec);

	protected abstract void ReleaseNativeHandles();

	protected void ThrowIfDisposed()
	{
		if (_disposed)
		{
			throw new CryptographicException(StringLookup.GetString(85905));
		}
	}

	~CryptoKeyBase()
	{
		Release();
	}

	public void Dispose()
	{
		Release();
		GC.SuppressFinalize(this);
	}

	private void Release()
	{
		if (_disposed)
		{
			return;
		}
		// _disposed is set only after ReleaseNativeHandles returns. If that call throws, a later
		// Dispose or the finalizer will call it again.
		ReleaseNativeHandles();
		_disposed = true;
	}
}
