/*
 * Picks CBC mode for the shared BCrypt symmetric base, which supplies keys, IVs and transforms.
 */
using System.Security.Cryptography;

internal class CbcBcryptAlgorithm : BcryptSymmetricAlgorithm
{
	internal CbcBcryptAlgorithm()
		: base(AlgorithmName.BaseTwelve, CipherMode.CBC)
	{
	}

	/// <summary>
	/// The descriptor is used as given, so its own mode applies rather than CBC.
	/// </summary>
	internal CbcBcryptAlgorithm(SymmetricAlgorithmDescriptor provider)
		: base(provider)
	{
	}
}
