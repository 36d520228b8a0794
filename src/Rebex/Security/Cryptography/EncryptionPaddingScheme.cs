namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Specifies padding scheme used for asymmetric algorithms.
	/// </summary>
	public enum EncryptionPaddingScheme
	{
		/// <summary>
		/// Uses this algorithm's default padding algorithm.
		/// </summary>
		Default = 0,
		/// <summary>
		/// The RSA PKCS#1 v1.5 padding scheme.
		/// </summary>
		Pkcs1 = 1,
		/// <summary>
		/// The Optimal Asymmetric Encryption Padding (OAEP) scheme.
		/// </summary>
		Oaep = 2
	}
}
