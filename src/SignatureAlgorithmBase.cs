/*
 * Sign and VerifyHash check disposal and then delegate to SignData and VerifySignature of the key
 * base class; subclasses such as RsaSignatureAlgorithm override CanHandleSignature.
 */
using System.Security;
using System.Security.Cryptography;

[SecuritySafeCritical]
internal abstract class SignatureAlgorithmBase : AsymmetricKeyBase, ISignatureAlgorithm {

	protected SignatureAlgorithmBase(PublicKeyAlgorithm validator)
		: base(validator) {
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
