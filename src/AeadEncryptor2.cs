/// <summary>
/// An encryptor whose static IV is set from client key material.
/// </summary>
internal interface AeadEncryptor2 : WriteSettings
{
	void Initialize(ValidatedKeyBlob iv);
}
