/// <summary>
/// Builds the encryptor for client key material.
/// </summary>
internal interface IAeadCipherLookup
{
	AeadEncryptor2 CreateAeadEncryptor(SignatureScheme suite, ValidatedKeyMaterial key);
}
