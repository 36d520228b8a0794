using System;

/// <summary>
/// One key exchange: combines the peer's public key with the own key into the shared secret.
/// </summary>
internal interface IKeyExchange : IDisposable
{
	Secret Decrypt(Segment<byte> peerKey, HashRequest request);
}
