/*
 * Derives key material by hashing an optional prefix, the stored secret and an optional suffix, in
 * that order. The hash is chosen per request or falls back to the constructor's default. The
 * request's AlgorithmName picks either a plain hash or one keyed with HashRequest.Key.
 */
using System;
using Rebex.Security.Cryptography;

class KeyedHashTransform : KeyAgreement {private readonly byte[] secret;
private HashingAlgorithmId defaultAlgorithm;

	public byte[] Secret { get { return secret; } }

	public KeyedHashTransform(byte[] keyBytes, HashingAlgorithmId hashingAlgorithm) {
		this.secret = keyBytes;
		this.defaultAlgorithm = hashingAlgorithm;
	}

	public override byte[] DeriveKeyMaterial(HashRequest arguments) {
		HashRequest args = arguments;
		if (args == null) throw new ArgumentNullException("arguments");

		// HashingAlgorithmId.None in the request means the algorithm given to the constructor is
		// used.
		HashingAlgorithmId algorithm = args.Algorithm != HashingAlgorithmId.None
			? args.Algorithm
			: this.defaultAlgorithm;

		byte[] digest;
		using (HashComputer2 h = new HashComputer2(algorithm))
		{
			// A null or unknown name reaches default and throws; only the second label sets State
			// and a key.
			switch (args.AlgorithmName)
			{
				case "Derived_AA_01": break;
				case "Derived_AA_02":
					h.State = (ChannelMode)1;
					h.SetKey(args.Key);
					break;
				default:
					throw new NotSupportedException("Not-supported ANSI X9.42 key derivation label.");
			}
			using (IHashAlgorithm h2 = h.CreateHashTransform())
			{
				byte[] prefixInput = args.Prefix;
				if (prefixInput != null) h2.HashCore2(prefixInput, 0, prefixInput.Length);
				h2.HashCore2(secret, 0, secret.Length);
				byte[] suffixInput = args.Suffix;
				if (suffixInput != null) h2.HashCore2(suffixInput, 0, suffixInput.Length);

				digest = h2.HashFinal2();
			}
		}
		return digest;
	}}
