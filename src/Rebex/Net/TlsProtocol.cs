/*
 * Wire version numbers: the high byte is the major version and the low byte the minor, so 0x0303
 * is TLS12.
 */
namespace Rebex.Net
{
	internal enum TlsProtocol
	{
		None	= 0,
		SSL30	= 0x0300,
		TLS10	= 0x0301,
		TLS11	= 0x0302,
		TLS12	= 0x0303,
		TLS13	= 0x0304,
	}
}
