/*
 * Numbers hash algorithms, with None as zero and SHA1 through MD2 as 1 to 8.
 */
namespace Rebex.Security.Cryptography {
	public enum HashingAlgorithmId {
		None = 0,
		SHA1 = 1,
		SHA224 = 2,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
		MD4 = 6,
		MD5 = 7,
		MD2 = 8
	}
}
