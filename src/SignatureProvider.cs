/*
 * Signature provider that limits which padding and hash combinations it accepts, and routes
 * Encrypt to SignHashAlternate and Decrypt to the base class, each after a disposal check.
 */
#region Using Directives

	using Rebex.Security.Certificates;
	using Rebex.Security.Cryptography;

#endregion

	/// <summary>
	/// Signature provider that decides which hash combinations it can sign.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	internal class SignatureProvider : SignatureAlgorithmBase, IKeyCipher {

		public SignatureProvider(PublicKeyAlgorithm algorithm) : base(algorithm) { }

		/// <summary>
		/// PSS needs matching signature and digest hashes; PSS and PKCS#1 both reject MD5SHA1, and
		/// any other KeyType is refused.
		/// </summary>
		public override bool CanHandleSignature(SignatureSpec signature) {

			switch (signature.KeyType) {

				case SignaturePaddingScheme.Pss:
					// both hashes must agree
					if (signature.SignatureHash != signature.DigestHash)
						return false;
					return signature.SignatureHash != SignatureHashAlgorithm.MD5SHA1;

				case SignaturePaddingScheme.Pkcs1:
					return signature.SignatureHash != SignatureHashAlgorithm.MD5SHA1;

				default:
					return false;
			}
		}

		public override bool CanHandleRequest(HashSpec request) {

			// Only single-hash requests, where both hash ids are equal, are accepted.
			return request.HashId == request.SecondHashId;
		}

		public virtual byte[] Encrypt(byte[] data, HashSpec request) {

			ThrowIfDisposed();
			return SignHashAlternate(data, request);
		}

		public virtual byte[] Decrypt(byte[] data, HashSpec request) {

			ThrowIfDisposed();
			return base.Decrypt(data, request);
		}
	}
