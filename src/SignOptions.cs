using System;

/// <summary>
/// Options of signing a CMS signer info.
/// </summary>
[Flags]
internal enum SignOptions
{
	None = 0,
	IgnoreUsage = 1,
	NoSignedAttributes = 2,
	NoCapabilities = 4,
	NoIssuerSerialAttribute = 8,
}
