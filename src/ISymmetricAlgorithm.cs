/*
 * Mirrors SymmetricAlgorithm: key, IV, key length, legal sizes, transform factories, and random
 * key and IV creation.
 */
using System.Security.Cryptography;

internal interface ISymmetricAlgorithm
{
	byte[] Key
	{
		get;
		set;
	}

	byte[] IV
	{
		get;
		set;
	}

	/// <summary>
	/// A length in bits, while Key and IV are byte arrays.
	/// </summary>
	int KeyLengthBits
	{
		get;
		set;
	}

	KeySizes[] LegalKeySizes
	{
		get;
	}

	ICryptoTransform CreateEncryptor();

	ICryptoTransform CreateEncryptor(byte[] key, byte[] iv);

	ICryptoTransform CreateDecryptor();

	ICryptoTransform CreateDecryptor(byte[] key, byte[] iv);

	void CreateRandomIV();

	void CreateRandomKey();
}
