/*
 * Numbers symmetric ciphers for internal use, from AES as 0 to Blowfish as 6.
 */
namespace Rebex.Security.Cryptography {
	internal enum SymmetricKeyAlgorithmId {
		AES = 0,
		TripleDES = 1,
		Twofish = 2,
		DES = 3,
		ArcTwo = 4,
		ArcFour = 5,
		Blowfish = 6,
	}
}
