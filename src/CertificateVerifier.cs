using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Computes a PSK binder value from a binder secret over a transcript.
/// </summary>
internal interface CertificateVerifier : IDisposable
{
	OpaqueBytes DeriveSecret(Secret secret, Segment<byte> transcript, HashingAlgorithmId hashAlgorithm);
}
