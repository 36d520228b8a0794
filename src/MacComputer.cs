/*
 * Computes and checks authentication tags for key schedule secrets over a transcript hash. Every
 * public method checks disposal and its inputs, then calls Compute, which passes the hash
 * resolver, key schedule, secret, transcript hash and algorithm to DigestHelper.ComputeDigest. The
 * verify methods recompute the expected tag and compare it with the supplied one, so a tag matches
 * only when it came from the same secret, transcript hash and algorithm.
 */
using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Computes and verifies message authentication codes over a transcript hash.
/// </summary>
internal class MacComputer : HandshakeSettings, IMacComputer, IDisposable
{
	private readonly IRecordProtector keySchedule;
	private readonly HashResolver hashResolver;
	private bool disposed;

	public MacComputer(IRecordProtector keySchedule, HashResolver hashResolver)
	{
		if (keySchedule == null)
			throw new ArgumentNullException(StringLookup.GetString(58362));
		if (hashResolver == null)
			throw new ArgumentNullException(StringLookup.GetString(58259));
		this.keySchedule = keySchedule;
		this.hashResolver = hashResolver;
	}

	public Segment<byte> ComputeMac(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		this.EnsureNotDisposed();
		// The secret must be valid and non-empty and the transcript hash must not be empty;
		// otherwise ArgumentException is thrown before any hashing.
		if (!secret.IsValid || secret.Bytes.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60528));
		if (transcriptHash.Hash.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60520));
		return this.Compute(secret, transcriptHash, algorithm);
	}

	public bool VerifyMac(Secret secret, TranscriptHash transcriptHash, Segment<byte> mac, HashingAlgorithmId algorithm)
	{
		this.EnsureNotDisposed();
		if (!secret.IsValid || secret.Bytes.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60441));
		if (transcriptHash.Hash.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60520));
		if (mac.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60476));
		Segment<byte> expected = this.Compute(secret, transcriptHash, algorithm);
		// A length mismatch returns false before any comparison, so the constant-time comparison
		// only runs on equal-length arrays; for example, a 48-byte tag against a 32-byte expected
		// value fails at once.
		return mac.Count == expected.Count && ByteArrayUtilities.RangeEqualsConstantTime(expected.ToArray(), 0, mac.ToArray(), 0, expected.Count);
	}

	/// <summary>
	/// Takes the same path as ComputeMac and returns the same bytes for the same inputs.
	/// </summary>
	public Segment<byte> ComputeHmac(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		this.EnsureNotDisposed();
		if (!secret.IsValid || secret.Bytes.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60528));
		if (transcriptHash.Hash.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60520));
		return this.Compute(secret, transcriptHash, algorithm);
	}

	public bool VerifyTag(Secret secret, TranscriptHash transcriptHash, Segment<byte> tag, HashingAlgorithmId algorithm)
	{
		this.EnsureNotDisposed();
		if (!secret.IsValid || secret.Bytes.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60528));
		if (transcriptHash.Hash.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60520));
		if (tag.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60459));
		Segment<byte> expected = this.Compute(secret, transcriptHash, algorithm);
		return tag.Count == expected.Count && ByteArrayUtilities.RangeEqualsConstantTime(expected.ToArray(), 0, tag.ToArray(), 0, expected.Count);
	}

	/// <summary>
	/// Only marks the object disposed; the key schedule and resolver are not disposed here.
	/// </summary>
	public void Dispose()
	{
		if (this.disposed)
			return;
		this.disposed = true;
	}

	protected virtual void EnsureNotDisposed()
	{
		if (this.disposed)
			ExceptionHelpers.ThrowDisposed(this.GetType());
	}

	protected void OnDisposing(bool disposing)
	{
	}

	private Segment<byte> Compute(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
	{
		return DigestHelper.ComputeDigest(this.hashResolver, this.keySchedule, secret, transcriptHash, algorithm);
	}
}
