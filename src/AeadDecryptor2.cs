/// <summary>
/// A decryptor whose static IV is set from client key material.
/// </summary>
internal interface AeadDecryptor2 : IPayloadHandler
{
	void Initialize(ValidatedKeyBlob iv);
}
