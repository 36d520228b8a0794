/*
 * Never claims any signature spec. It offers a key transport object and a helper that derives
 * byte-reversed key material from a raw public key.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

[SecuritySafeCritical]
internal class RsaPublicKeyAlgorithm : AsymmetricKeyBase, IKeyConverter, IHashComputer {
	public RsaPublicKeyAlgorithm(PublicKeyAlgorithm a) : base(a) {
	}

	public override bool CanHandleSignature(SignatureSpec part) {
		return false;
	}


	public virtual KeyAgreement CreateEncryptor(PublicKeyInfo keyInfo) {
		this.ThrowIfDisposed();
		return this.CreateKeyTransport(keyInfo);
	}


	/// <summary>
	/// Returns null when no provider is available. Otherwise it wraps the bytes in a PublicKeyInfo
	/// under this algorithm's identifier, derives material with the request's AlgorithmName set,
	/// and reverses the byte order of the result.
	/// </summary>
	public byte[] EncryptAndReverse(byte[] publicKey) {
		if (!IsProviderAvailable()) {
			return null;
		} else {
			var algorithmId = AlgorithmNames.GetAlgorithmIdentifier(this.Name);
			var keyInfo = new PublicKeyInfo(algorithmId, publicKey);
			using (var pubAgreement = this.CreateEncryptor(keyInfo)) {
				HashRequest request = new HashRequest();
				request.AlgorithmName = "x25519";

				byte[] data = pubAgreement.DeriveKeyMaterial(request);

				Array.Reverse(data);

				return data;
			}
		}
	}
}
