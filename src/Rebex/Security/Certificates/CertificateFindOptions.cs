using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Requirements a certificate must meet to be returned by a certificate store search.
	/// </summary>
	[Flags]
	public enum CertificateFindOptions : long
	{
		None = 0,
		IsTimeValid = 1,
		RequirePrivateKey = 2,
		KeyUsageForClientAuthentication = 4,
		KeyUsageForServerAuthentication = 8,
		RequireValidationResult = 16,
		IncludeIssuers = 32,
	}
}
