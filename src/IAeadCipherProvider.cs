/// <summary>
/// Builds the decryptor for server key material.
/// </summary>
internal interface IAeadCipherProvider
{
	CbcDecryptor CreateCbcDecryptor(SignatureScheme suite, MacKey key);
}
