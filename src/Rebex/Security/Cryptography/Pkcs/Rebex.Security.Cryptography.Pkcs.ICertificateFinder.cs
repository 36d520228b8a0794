/*
 * Maps a subject identifier and a certificate store to a certificate chain.
 */
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs {
	public interface ICertificateFinder
	{
		CertificateChain FindCertificateChain(SubjectIdentifier subjectIdentifier, CertificateStore store);
	}
}
