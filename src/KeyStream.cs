/*
 * Computes hashes that mix a shared secret into caller data. Each ComputeHash call feeds prefix,
 * the secret's four-byte big-endian length, the secret and suffix into one reusable hash
 * transform.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeyStream : IDerivedTransform
{
	private readonly IHashAlgorithm hash;

	private readonly byte[] secret;

	private readonly byte[] secretLength;

	/// <summary>
	/// The length header is built once; for example, a 33-byte secret gives 00 00 00 21.
	/// </summary>
	public KeyStream(HashingAlgorithmId algorithm, byte[] sharedSecret)
	{
		this.hash = new HashComputer2(algorithm).CreateHashTransform();
		this.secret = sharedSecret;
		this.secretLength = BitConverter.GetBytes(sharedSecret.Length);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(this.secretLength, 0, this.secretLength.Length);
		}
	}

	/// <summary>
	/// A null prefix or suffix is skipped. Every call uses the same transform and resets it when
	/// finished, so results don't depend on earlier calls, but calls must not overlap.
	/// </summary>
	public override byte[] ComputeHash(byte[] prefix, byte[] suffix)
	{
		byte[] result;
		if (prefix != null)
		{
			this.hash.HashCore2(prefix, 0, prefix.Length);
		}
		this.hash.HashCore2(this.secretLength, 0, this.secretLength.Length);
		this.hash.HashCore2(this.secret, 0, this.secret.Length);
		if (suffix != null)
		{
			this.hash.HashCore2(suffix, 0, suffix.Length);
		}
		result = this.hash.HashFinal2();
		this.hash.Reset();
		return result;
	}

	/// <summary>
	/// Releases only the hash transform; the secret array is left as is.
	/// </summary>
	public override void Dispose()
	{
		this.hash.Dispose();
	}
}
