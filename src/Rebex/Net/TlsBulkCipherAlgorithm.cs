/*
 * TLS bulk ciphers as plain sequential values, so they cannot be combined.
 */
namespace Rebex.Net
{
	internal enum TlsBulkCipherAlgorithm
	{
		None				= 0,
		RC4					= 1,
		RC2					= 2,
		DES					= 3,
		TripleDES			= 4,
		AES					= 5,
		Twofish				= 6,
		Chacha20Poly1305	= 7,
	}
}
