using System;

/// <summary>
/// The digest length, in bytes, of a hash computer's algorithm.
/// </summary>
internal static class HashDigestExtensions
{
	public static NonNegativeCount ToHashDigest(this HashComputer2 hash)
	{
		return HashBufferCache.ToDigest(hash.Algorithm);
	}
}
