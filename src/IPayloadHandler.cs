using System;

/// <summary>
/// The read side of TLS 1.3 record protection: takes the expected tag and sets the nonce for each
/// record before decryption.
/// </summary>
internal interface IPayloadHandler : IDisposable
{
	void SetExpectedTag(AuthenticationTag tag);

	void ApplySequence(ISequenced sequence);
}
