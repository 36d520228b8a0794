using System;

/// <summary>
/// Derives the TLS 1.3 key schedule secrets and builds the cipher state of each stage.
/// </summary>
internal interface KeyProvider3 : IDisposable
{
	CipherState CreateInitialState(EntryState entryState, InputKeyMaterial inputKeyMaterial, HandshakeWriter writer);

	CipherState DeriveResumptionSecret(CipherState state, HandshakeWriter writer);

	CipherState DeriveHandshakeState(CipherState state, HandshakeWriter writer, Option<PrivateKeyHandle> privateKey, ExtensionType2? group, SignatureScheme cipherSuite);

	CipherState DeriveApplicationState(CipherState state);

	CipherState DeriveTrafficSecrets(CipherState state, HandshakeWriter writer);

	CipherState NextState(CipherState state);
}
