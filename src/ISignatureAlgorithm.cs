/// <summary>
/// Signs a given hash and verifies signatures under a SignatureSpec.
/// </summary>
internal interface ISignatureAlgorithm
{
	bool CanHandleSignature(SignatureSpec spec);

	byte[] Sign(byte[] hash, SignatureSpec spec);

	bool VerifyHash(byte[] hash, byte[] signature, SignatureSpec spec);
}
