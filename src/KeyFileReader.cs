using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Key source backed by the platform's CryptoAPI providers (RSACryptoServiceProvider and
/// DSACryptoServiceProvider), wrapped in <see cref="RsaDsaKeyAlgorithm"/>.
/// </summary>
internal static class KeyFileReader
{
	/// <summary>
	/// Returns a factory for RSA and DSA names (such as the RSA prefix with a size), or null when
	/// the name is neither, its size does not parse, or the platform providers are not there.
	/// </summary>
	public static IKeyFactory GetKeyFactory(string algorithmName)
	{
		if (!CoreUtilities.IsStandardPlatform)
			return null;

		AsymmetricKeyAlgorithmId algorithm;
		int keySize;
		if (!AlgorithmNames.TryParseKeyAlgorithm(algorithmName, out algorithm, out keySize))
			return null;

		switch (algorithm)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				return new PlatformKeyFactory(algorithm, keySize);
			case AsymmetricKeyAlgorithmId.DSA:
				// The CryptoAPI DSA provider only handles keys of up to 1024 bits.
				if (FeatureFlags2.DsaDisabled || keySize > 1024)
					return null;
				return new PlatformKeyFactory(algorithm, keySize);
			default:
				return null;
		}
	}

	private sealed class PlatformKeyFactory : IKeyFactory
	{
		private readonly AsymmetricKeyAlgorithmId algorithm;
		private readonly int keySize;

		public PlatformKeyFactory(AsymmetricKeyAlgorithmId algorithm, int keySize)
		{
			this.algorithm = algorithm;
			this.keySize = keySize;
		}

		public IKeyAlgorithm CreateNewKey()
		{
			if (this.algorithm == AsymmetricKeyAlgorithmId.RSA)
				return RsaDsaKeyAlgorithm.Create2(new RSACryptoServiceProvider(this.keySize), true);
			return RsaDsaKeyAlgorithm.Create2(new DSACryptoServiceProvider(this.keySize), true);
		}

		public IKeyAlgorithm CreatePrivateKey(PrivateKeyInfo privateKey)
		{
			if (this.algorithm == AsymmetricKeyAlgorithmId.RSA)
			{
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.ImportParameters(privateKey.GetRsaParameters());
				return RsaDsaKeyAlgorithm.Create2(rsa, true);
			}

			DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
			dsa.ImportParameters(privateKey.GetDsaParameters());
			return RsaDsaKeyAlgorithm.Create2(dsa, true);
		}

		public IKeyAlgorithm CreatePublicKey(PublicKeyInfo publicKey)
		{
			if (this.algorithm == AsymmetricKeyAlgorithmId.RSA)
			{
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.ImportParameters(publicKey.GetRsaParameters());
				return RsaDsaKeyAlgorithm.Create2(rsa, true);
			}

			DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
			dsa.ImportParameters(publicKey.GetDsaParameters());
			return RsaDsaKeyAlgorithm.Create2(dsa, true);
		}
	}
}
