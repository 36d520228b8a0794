/*
 * Proxy authentication schemes, numbered implicitly from 0 (Basic) to 2 (Digest).
 */
namespace Rebex.Net
{
	internal enum ProxyAuthentication
	{
		Basic,
		Ntlm,
		Digest,
	}
}
