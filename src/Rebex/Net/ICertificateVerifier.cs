/*
 * Contract that checks a host's certificate chain on a TlsSocket3 and returns a CertificateAlert.
 */
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	internal interface ICertificateVerifier
	{
		CertificateAlert Verify(TlsSocket3 socket, string host, CertificateChain chain);
	}
}
