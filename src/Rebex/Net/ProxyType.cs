/*
 * Proxy protocols with fixed values; None (0) means connect directly.
 */
namespace Rebex.Net
{
	internal enum ProxyType
	{
		None                = 0,
		Socks4              = 1,
		Socks4a             = 2,
		Socks5              = 3,
		HttpConnect         = 4,
	}
}
