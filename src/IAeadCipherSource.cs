/// <summary>
/// The sizes the key schedule needs per suite: the key size (in bits) and the nonce (IV) length.
/// </summary>
internal interface IAeadCipherSource
{
	OptionalLength GetSecurityLevel(SignatureScheme suite);

	PositiveCount GetNonceSize(SignatureScheme suite);
}
