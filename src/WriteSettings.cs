using System;

/// <summary>
/// The write side of TLS 1.3 record protection: sets the nonce for each record and copies the
/// tag out after encryption.
/// </summary>
internal interface WriteSettings : IDisposable
{
	void ApplySequence(ISequencedBase sequenced);

	void AttachTag(AuthenticationTag tag);
}
