using System.Security.Cryptography;

/// <summary>
/// Encapsulates the Electronic Code Book (ECB) version of the algorithm.
/// </summary>
internal class EcbBcryptAlgorithm : BcryptSymmetricAlgorithm
{
	/// <summary>
	/// Initializes a new instance of the <see cref="EcbBcryptAlgorithm"/> class.
	/// </summary>
	internal EcbBcryptAlgorithm()
		: base(AlgorithmName.BaseTwelve, CipherMode.ECB)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="EcbBcryptAlgorithm"/> class.
	/// </summary>
	/// <param name="provider">The <see cref="SymmetricAlgorithmDescriptor"/> provider instance to use.</param>
	internal EcbBcryptAlgorithm(SymmetricAlgorithmDescriptor provider)
		: base(provider)
	{
	}

	/// <summary>
	/// Creates a symmetric encryptor or decryptor object with the specified key; the initialization vector is ignored.
	/// </summary>
	/// <param name="operation">Defines whether the transform encrypts or decrypts.</param>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm (cannot be <b>null</b>).</param>
	/// <param name="rgbIV">The initialization vector (not used in ECB mode).</param>
	/// <returns>
	/// A symmetric encryptor or decryptor object (based on <paramref name="operation"/> parameter)
	/// using the <paramref name="rgbKey"/>.
	/// </returns>
	internal override ICryptoTransform CreateTransform(BlockMode operation, byte[] rgbKey, byte[] rgbIV)
	{
		// The IV is always dropped because ECB has no chaining value, so whatever InitVector holds
		// never reaches the native transform.
		return base.CreateTransform(operation, rgbKey, null);
	}
}
