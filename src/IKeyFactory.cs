/// <summary>
/// Creates IKeyAlgorithm instances, either fresh or from private or public key info.
/// </summary>
internal interface IKeyFactory
{
	IKeyAlgorithm CreateNewKey();

	IKeyAlgorithm CreatePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey);

	IKeyAlgorithm CreatePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey);
}
