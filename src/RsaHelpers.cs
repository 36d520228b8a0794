using System.Security.Cryptography;

/// <summary>
/// Helpers for RSA key parameters.
/// </summary>
internal static class RsaHelpers
{
	/// <summary>
	/// Brings the public parameters to the form the native key blobs take: the modulus and the
	/// exponent lose their leading zero bytes. A missing modulus or exponent, or an exponent
	/// longer than four bytes, throws CryptographicException.
	/// </summary>
	public static void PrepareParameters(ref RSAParameters parameters)
	{
		if (parameters.Modulus == null || parameters.Exponent == null)
			throw new CryptographicException();

		parameters.Modulus = ByteArrayUtilities.TrimLeadingZeros(parameters.Modulus);
		parameters.Exponent = ByteArrayUtilities.TrimLeadingZeros(parameters.Exponent);

		if (parameters.Exponent.Length > 4)
			throw new CryptographicException();
	}
}
