/*
 * Decides which RSA signature specs this algorithm handles; signing itself comes from
 * SignatureAlgorithmBase.
 */
using Rebex.Security.Certificates;

[System.Security.SecuritySafeCriticalAttribute]
internal class RsaSignatureAlgorithm : SignatureAlgorithmBase { 
	/// <summary>
	/// Only the default padding scheme qualifies. MD5, SHA1 and MD4 need KeySize up to 2048, so a
	/// 4096-bit key with SHA1 is refused. SHA-256, SHA-384 and SHA-512 always pass, and any other
	/// hash returns false.
	/// </summary>
	public override bool CanHandleSignature(SignatureSpec part) {
		if (part.KeyType == Rebex.Security.Cryptography.SignaturePaddingScheme.Default) {
			switch (part.SignatureHash) {
			case SignatureHashAlgorithm.MD5:
			case SignatureHashAlgorithm.SHA1:
			case SignatureHashAlgorithm.MD4:
				return (KeySize <= 2048);
			case SignatureHashAlgorithm.SHA256:
			case SignatureHashAlgorithm.SHA384:
			case SignatureHashAlgorithm.SHA512:
				return true;
			}
		}

		return false;
	}

	public RsaSignatureAlgorithm(PublicKeyAlgorithm a) : base(a) {
	}
}
