using System;

using Rebex.Security.Cryptography;

/// <summary>
/// The handshake transcript under one hash algorithm: messages are added with Update, and the
/// running transcript hash is read back.
/// </summary>
internal interface HandshakeWriter : IDisposable
{
	TranscriptHash Update(Segment<byte> data);

	TranscriptHash EmptyHash { get; }

	HandshakeWriter Clone();

	TranscriptHash TranscriptHash { get; }

	HashingAlgorithmId HashAlgorithm { get; }

	NonNegativeCount HashLength { get; }
}
