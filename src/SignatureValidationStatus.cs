using System;

/// <summary>
/// Problems found while verifying a CMS signer.
/// </summary>
[Flags]
internal enum SignatureValidationStatus : long
{
	Invalid = 1L,
	BadSignature = 2L,
	WrongContentType = 4L,
	ErrorBuildChain = 8L,
	UnsupportedHashAlgorithm = 0x10L,
	UnsupportedKeyAlgorithm = 0x20L,
	WrongUsage = 0x40L
}
