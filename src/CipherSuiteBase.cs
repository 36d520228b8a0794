using System;

/// <summary>
/// The TLS 1.3 AEAD cipher suites: their key and nonce sizes and the record encryptors and
/// decryptors built from client or server key material.
/// </summary>
internal interface CipherSuiteBase : IAeadCipherLookup, IAeadCipherFactory, IAeadCipherCreator, IAeadCipherProvider, IAeadCipherSource, IDisposable
{
}
