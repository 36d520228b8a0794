/// <summary>
/// A decryptor whose static IV is set from server key material.
/// </summary>
internal interface CbcDecryptor : IPayloadHandler
{
	void Initialize(CipherKey iv);
}
