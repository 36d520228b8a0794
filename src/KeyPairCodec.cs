using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Converts key pairs between their encoded form and key info objects.
/// </summary>
class KeyPairCodec : IKeyCodec, IPrivateKeyCodec, IPublicKeyCodec
{
	/// <summary>
	/// Both settings are fixed at construction and decide the algorithm checks and the encoded size
	/// for every call.
	/// </summary>
	readonly KeySpec keySpec;
	readonly KeySize keySize;
	/// <summary>
	/// Initializes a new instance of the <see cref="KeyPairCodec"/> class.
	/// </summary>
	/// <param name="keySpec">The key specification.</param>
	/// <param name="keySize">The key size.</param>
	public KeyPairCodec(KeySpec keySpec, KeySize keySize)
	{
		if (keySpec == null) throw new ArgumentNullException(StringLookup.GetString(88926));
		if (keySize == null) throw new ArgumentNullException(StringLookup.GetString(87212));
		this.keySize = keySize;
		this.keySpec = keySpec;
	}
	/// <summary>
	/// Decodes the private key.
	/// </summary>
	/// <param name="data">The data.</param>
	/// <returns></returns>
	public PrivateKeyInfo DecodePrivateKey(byte[] data)
	{
		if (data == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(75028));
		}
		AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId = this.keySpec.KeyAlgorithm;
		switch (asymmetricKeyAlgorithmId) {
		case AsymmetricKeyAlgorithmId.ECDsa:
		case AsymmetricKeyAlgorithmId.ECDH:
			{
				AlgorithmIdentifier privateKeyAlgorithm = AlgorithmNames.GetAlgorithmIdentifier(keySpec.Name);
				// When the algorithm matches this identifier, the data holds two components and
				// both are kept; otherwise only a single private value is kept and the extra data
				// is null.
				if (privateKeyAlgorithm.Oid.Value == StringLookup.GetString(20780))
				{
					byte[] first;
					byte[] second;
					CurveTables.DecodePair(data, out first, out second);
					return new PrivateKeyInfo(privateKeyAlgorithm, first, second, asymmetricKeyAlgorithmId);
				}
				// The key info is parsed first and then unwrapped by name, so the order matters
				// for the stored form.
				byte[] d = CurveTables.ParseKeyInfo(data);
				d = AlgorithmInfo.UnwrapPrivateKey(d, keySpec.Name);
				return new PrivateKeyInfo(privateKeyAlgorithm, d, (byte[])null, asymmetricKeyAlgorithmId);
			}
		// Only the two curve algorithm kinds can be decoded; any other kind throws.
		default:
			throw new CryptographicException(StringLookup.GetString(75020));
		}
	}
	/// <summary>
	/// Gets the binary representation of the private key.
	/// </summary>
	/// <param name="privateKeyInfo">The private key info.</param>
	/// <returns></returns>
	public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
	{
		if (privateKeyInfo == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(75107));
		}
		byte[] d = privateKeyInfo.GetPrivateKeyBytes();
		// The private form uses the primary format for the mode, while EncodePublicKey uses the
		// secondary one.
		ErrorCode2 asymKeyFormat = CurveTables.GetPrivateBlobKind(this.keySpec.Mode);
		// The size in bytes pads or checks the encoded values against the configured key size.
		int size = this.keySize.Bytes;
		if (privateKeyInfo.KeyAlgorithm.Oid.Value == StringLookup.GetString(20780))
		{
			byte[] privateKeyComponent = privateKeyInfo.GetPublicKeyBytes();
			return CurveTables.EncodePair(d, privateKeyComponent, asymKeyFormat, size);
		}
		// Without the extra component, only the key data is written as a single value.
		return CurveTables.EncodePublicPoint(d, asymKeyFormat, size);
	}

	/// <summary>
	/// Decodes the public key.
	/// </summary>
	/// <param name="data">The data.</param>
	/// <returns></returns>
	public PublicKeyInfo DecodePublicKey(byte[] data)
	{
		if (data == null) throw new ArgumentNullException(StringLookup.GetString(75028));

		AlgorithmIdentifier algorithmIdentifier = AlgorithmNames.GetAlgorithmIdentifier(keySpec.Name);
		// The same identifier test as in the private path selects how the public data is parsed.
		bool isRSA = (algorithmIdentifier.Oid.Value == StringLookup.GetString(20780));
		byte[] publicKey = CurveTables.DecodeKeyInfo(data, isRSA);
		return new PublicKeyInfo(algorithmIdentifier, publicKey);
	}
	/// <summary>
	/// Gets the binary representation of the public key.
	/// </summary>
	/// <param name="publicKeyInfo">The public key info.</param>
	/// <returns></returns>
	public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null) throw new ArgumentNullException(StringLookup.GetString(8573));

		bool isRSA = publicKeyInfo.KeyAlgorithm.Oid.Value == StringLookup.GetString(20780);
		ErrorCode2 asymKeyFormat = CurveTables.GetPublicBlobKind(keySpec.Mode);
		return CurveTables.EncodeKeyInfo(publicKeyInfo.GetKeyBytes(), asymKeyFormat, keySize.Bytes, isRSA);
	}
}
