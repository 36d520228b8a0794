/*
 * Enumerates certificate inclusion choices rising from None to WholeChain, with LeaveExisting set
 * to -1.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	enum CertificateIncludeOption
	{
		LeaveExisting = -1,
		None = 0,
		ExcludeRoot = 1,
		EndCertificateOnly = 2,
		WholeChain = 3
	}
}
