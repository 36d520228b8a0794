/// <summary>
/// Signs and verifies whole data, naming the hash algorithm on each call.
/// </summary>
internal interface IHashSignatureAlgorithm
{
	byte[] SignData(byte[] data, Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm);

	bool VerifyData(byte[] data, Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm, byte[] signature);
}
