/*
 * TLS MAC hashes as plain sequential values, from None (0) to SHA384 (4).
 */
namespace Rebex.Net
{
	internal enum TlsMacAlgorithm
	{
		None		= 0,
		MD5			= 1,
		SHA1		= 2,
		SHA256		= 3,
		SHA384		= 4,
	}
}
