/*
 * Contract for supplying a certificate chain for a TlsSocket3, given the allowed CAs.
 */
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	internal interface ICertificateRequestHandler
	{
		CertificateChain GetCertificateChain(TlsSocket3 socket, DistinguishedName[] allowedCAs);
	}
}
