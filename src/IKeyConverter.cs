/// <summary>
/// Builds a KeyAgreement from a PKCS public key info.
/// </summary>
internal interface IKeyConverter
{
	KeyAgreement CreateEncryptor(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey);
}
