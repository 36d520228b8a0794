using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Derives secrets from a secret and a transcript.
/// </summary>
internal class KeyScheduler : CertificateVerifier, IDisposable
{
    /// <summary>
    /// Dispose only sets a flag; the resolver and derivation object are not owned here.
    /// </summary>
    private readonly HashResolver mHashResolver;
    private readonly IRecordProtector mKeyDerivation;
    private bool mDisposed;

    /// <summary>
    /// Constructs the scheduler.
    /// </summary>
    /// <param name="hashResolver">Creates hashing writers.</param>
    /// <param name="keyDerivation">Derives keys.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public KeyScheduler(HashResolver hashResolver, IRecordProtector keyDerivation)
    {
        if (hashResolver == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(58259));
        }
        if (keyDerivation == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(58362));
        }
        mHashResolver = hashResolver;
        mKeyDerivation = keyDerivation;
        mDisposed = false;
    }

    /// <summary>
    /// Derives a secret from the hash of the transcript.
    /// </summary>
    /// <param name="secret">Source secret.</param>
    /// <param name="transcript">Transcript to hash.</param>
    /// <param name="hashAlgorithm">Hash algorithm.</param>
    /// <exception cref="ArgumentException"></exception>
    public OpaqueBytes DeriveSecret(Secret secret, Segment<byte> transcript, HashingAlgorithmId hashAlgorithm)
    {
        // Order of checks: disposal first, then the secret, then the transcript.
        ThrowIfDisposed();
        if (!secret.IsValid)
        {
            throw new ArgumentException(StringLookup.GetString(60528));
        }
        if (transcript.IsNull)
        {
            throw new ArgumentException(StringLookup.GetString(60602));
        }

        // The writer only lives for the hash computation and is disposed before the digest is
        // returned.
        using (HandshakeWriter writer = mHashResolver.CreateWriter(hashAlgorithm))
        {
            TranscriptHash hash = writer.Update(transcript);
            // The digest is taken from the transcript hash, not the raw transcript.
            Segment<byte> digest = DigestHelper.ComputeDigest(mHashResolver, mKeyDerivation, secret, hash, hashAlgorithm);
            return new OpaqueBytes(digest);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Calling Dispose again has no further effect; later calls to DeriveSecret throw.
        mDisposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (mDisposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
}
