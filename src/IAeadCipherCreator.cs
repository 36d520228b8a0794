/// <summary>
/// Builds the decryptor for client key material.
/// </summary>
internal interface IAeadCipherCreator
{
	AeadDecryptor2 CreateAeadDecryptor(SignatureScheme suite, ValidatedKeyMaterial key);
}
