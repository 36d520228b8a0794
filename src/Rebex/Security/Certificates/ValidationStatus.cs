using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Problems found while validating a certificate chain. The low bits are the Windows
	/// CERT_TRUST_STATUS error bits; the bits from 32 up are found by the library itself.
	/// </summary>
	[Flags]
	public enum ValidationStatus : long
	{
		TimeNotValid = 0x1,
		SignatureNotValid = 0x8,
		WrongUsage = 0x10,
		RootNotTrusted = 0x20,
		UnknownRev = 0x40,
		IncompleteChain = 0x10000,
		OfflineRev = 0x1000000,
		CnNotMatch = 0x100000000,
		UnknownError = 0x200000000,
		Malformed = 0x400000000,
		UnsupportedSignatureAlgorithm = 0x800000000,
	}
}
