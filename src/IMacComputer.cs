using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Computes and checks an HMAC over the transcript hash, keyed from a traffic secret.
/// </summary>
internal interface IMacComputer : IDisposable
{
	Segment<byte> ComputeHmac(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm);

	bool VerifyTag(Secret secret, TranscriptHash transcriptHash, Segment<byte> tag, HashingAlgorithmId algorithm);
}
