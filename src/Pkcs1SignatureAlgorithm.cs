/*
 * Checks disposal, then passes signing and verification to SignData and VerifySignature of the key
 * base class.
 */
using System.Security;

[SecuritySafeCritical]
internal class Pkcs1SignatureAlgorithm : AsymmetricKeyBase, ISignatureAlgorithm {
	public Pkcs1SignatureAlgorithm(PublicKeyAlgorithm a) : base(a) {
	}

	/// <summary>
	/// Accepts only the default padding scheme in KeyType, paired with any hash except MD5SHA1.
	/// </summary>
	public override bool CanHandleSignature(SignatureSpec part) {
		this.ThrowIfDisposed();

		if (part.KeyType != Rebex.Security.Cryptography.SignaturePaddingScheme.Default)
			return false;

		return part.SignatureHash != Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1;
	}


	public virtual byte[] Sign(byte[] in_datum, SignatureSpec part) {
		this.ThrowIfDisposed();
		return this.SignData(in_datum, part);
	}


	public virtual bool VerifyHash(byte[] signature, byte[] datum, SignatureSpec part) {
		this.ThrowIfDisposed();
		return this.VerifySignature(signature, datum, part);
	}
}
