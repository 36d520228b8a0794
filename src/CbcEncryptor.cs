/// <summary>
/// An encryptor whose static IV is set from server key material.
/// </summary>
internal interface CbcEncryptor : WriteSettings
{
	void Initialize(CipherKey iv);
}
