using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Digest lengths per hash algorithm, and zero-filled buffers of that length.
/// </summary>
internal static class HashBufferCache
{
	/// <summary>
	/// An algorithm without a known digest size throws InvalidOperationException.
	/// </summary>
	public static NonNegativeCount ToDigest(HashingAlgorithmId algorithm)
	{
		return new NonNegativeCount(HashComputer2.GetDigestSize(algorithm).Value);
	}

	/// <summary>
	/// A new buffer on each call, so a caller may fill it in later.
	/// </summary>
	public static Segment<byte> GetBuffer(HashingAlgorithmId algorithm)
	{
		return (Segment<byte>)new byte[(int)ToDigest(algorithm)];
	}
}
