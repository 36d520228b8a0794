using System;

/// <summary>
/// Base of the SSH key exchange hash over the shared secret (RFC 4253, 7.2): hashes a prefix, the
/// secret and a suffix, and is the source of the derived session keys.
/// </summary>
internal abstract class IDerivedTransform : IDisposable
{
	/// <summary>
	/// Hashes the prefix, the shared secret and the suffix; either of the two may be null.
	/// </summary>
	public abstract byte[] ComputeHash(byte[] prefix, byte[] suffix);

	public abstract void Dispose();

	/// <summary>
	/// Creates the derivation of the session keys for the given exchange hash and session id.
	/// </summary>
	public KeyDerivation2 CreateKeyDerivation(byte[] exchangeHash, byte[] sessionId)
	{
		return new KeyDerivation2(this, exchangeHash, sessionId);
	}

	/// <summary>
	/// Releases the shared secret's hash once the keys have been derived.
	/// </summary>
	public void Release()
	{
		Dispose();
	}
}
