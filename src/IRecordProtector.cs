using System;

/// <summary>
/// The TLS 1.3 key schedule primitives (RFC 8446 section 7.1): HKDF-Extract, Derive-Secret over a
/// transcript hash, and HKDF-Expand-Label.
/// </summary>
internal interface IRecordProtector : IDisposable
{
	Secret DeriveSecret(EncryptionContext context);

	Secret ExpandLabel(EncryptionContext context);

	PseudoRandomKey Extract(DecryptionContext context);
}
