/*
 * TLS key exchange methods as plain sequential values; None (0) means none was chosen.
 */
namespace Rebex.Net
{
	internal enum TlsKeyExchangeAlgorithm
	{
		None			= 0,
		RSA				= 1,
		DHE_RSA			= 2,
		DHE_DSS			= 3,
		DH_anon			= 4,
		ECDHE_RSA		= 5,
		ECDHE_ECDSA		= 6,
		ECDHE			= 7,
    }
}
