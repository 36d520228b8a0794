/// <summary>
/// Builds the encryptor for server key material.
/// </summary>
internal interface IAeadCipherFactory
{
	CbcEncryptor CreateCbcEncryptor(SignatureScheme suite, MacKey key);
}
