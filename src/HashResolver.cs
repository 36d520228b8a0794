using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Maps TLS 1.3 cipher suites to their hash algorithm and creates transcript writers and hash
/// computers.
/// </summary>
internal interface HashResolver : IDisposable
{
	HandshakeWriter CreateWriter(SignatureScheme suite);

	HandshakeWriter CreateWriter(HashingAlgorithmId algorithm);

	HashComputer2 CreateHashComputer(HashingAlgorithmId algorithm);

	HashingAlgorithmId GetHashAlgorithm(SignatureScheme suite);
}
