namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Identifies the hash algorithm used when signing or verifying.
	/// </summary>
	/// <remarks>
	/// The numbers are fixed: callers use MD5SHA1 as 2, SHA256 as 4 and Unsupported as 8.
	/// </remarks>
	public enum SignatureHashAlgorithm
	{
		/// <summary>
		/// MD5 (16-byte digest).
		/// </summary>
		MD5 = 0,
		/// <summary>
		/// SHA-1 (20-byte digest).
		/// </summary>
		SHA1 = 1,
		/// <summary>
		/// MD5 and SHA-1 digests concatenated (36 bytes), used by TLS before 1.2.
		/// </summary>
		MD5SHA1 = 2,
		/// <summary>
		/// MD4 (16-byte digest).
		/// </summary>
		MD4 = 3,
		/// <summary>
		/// SHA-256 (32-byte digest).
		/// </summary>
		SHA256 = 4,
		/// <summary>
		/// SHA-384 (48-byte digest).
		/// </summary>
		SHA384 = 5,
		/// <summary>
		/// SHA-512 (64-byte digest).
		/// </summary>
		SHA512 = 6,
		/// <summary>
		/// SHA-224 (28-byte digest).
		/// </summary>
		SHA224 = 7,
		/// <summary>
		/// No supported hash algorithm.
		/// </summary>
		Unsupported = 8,
	}
}
