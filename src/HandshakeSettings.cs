using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Computes and checks the Finished verify data: an HMAC over the transcript hash, keyed from the
/// sender's traffic secret.
/// </summary>
internal interface HandshakeSettings : IDisposable
{
	Segment<byte> ComputeMac(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm);

	bool VerifyMac(Secret secret, TranscriptHash transcriptHash, Segment<byte> mac, HashingAlgorithmId algorithm);
}
