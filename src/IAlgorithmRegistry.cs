/*
 * Lists the algorithm names of each negotiation category and builds an instance for a chosen name.
 */
using Rebex.Security.Cryptography;

internal interface IAlgorithmRegistry
{
	string[] GetKeyExchangeAlgorithms();

	HashComputer2 CreateKeyExchangeHash(string algorithm);

	/// <summary>
	/// Try pattern: the bool reports whether parameters for keySize were found.
	/// </summary>
	bool TryGetGroupParameters(int keySize, out DiffieHellmanParameters parameters);

	int[] GetGroupSizes();

	string[] GetHostKeyAlgorithms();

	IKeyMaterial GetHostKey(string algorithm);

	string[] GetEncryptionAlgorithms();

	CipherDescriptor CreateCipher(string algorithm, bool encrypt);

	string[] GetMacAlgorithms();

	/// <summary>
	/// The MAC's key size comes back as an out value along with the computer.
	/// </summary>
	HashComputer2 CreateMac(string algorithm, out int keySize);

	string[] GetCompressionAlgorithms();

	IKeyAgreement CreateCompression(string algorithm);
}
