using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Converts signatures between their encoded forms.
/// </summary>
internal static class SignatureFormatter
{
	public static byte[] PadSignature(IKeyAlgorithm key, byte[] signature, SignatureFormat format)
	{
		// Only the Pkcs format is converted; every other format, and RSA in any format,
		// passes through unchanged.
		if (format != SignatureFormat.Pkcs)
		{
			return signature;
		}

		switch (key.AlgorithmId)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				break;
			case AsymmetricKeyAlgorithmId.DSA:
				// RFC 4253, section 6.6: DSS signatures contain of 40 octets.
				signature = EcPoint.Decode(signature, 40);
				break;
			case AsymmetricKeyAlgorithmId.ECDsa:
				// Two halves, each the key size rounded up to whole bytes; a 521-bit key gives
				// (521 + 7) / 8 * 2 = 132 octets.
				int n = (key.KeySize + 7) / 8 * 2;
				signature = EcPoint.Decode(signature, n);
				break;
			default:
				// Unknown algorithms fail here rather than being returned unconverted.
				throw new CryptographicException(StringLookup.GetString(82700));
		}

		return signature;
	}

	public static byte[] UnpadSignature(IKeyAlgorithm key, byte[] signature, SignatureFormat format)
	{
		if (format != SignatureFormat.Pkcs)
		{
			return signature;
		}

		switch (key.AlgorithmId)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				break;
			case AsymmetricKeyAlgorithmId.DSA:
				// RFC 4253, section 6.6: DSS signatures are 40-octet long.
				signature = EcPoint.Encode(signature, 40);
				break;
			case AsymmetricKeyAlgorithmId.ECDsa:
				// Uses the same length rule as PadSignature, so the two conversions stay
				// symmetric; a 256-bit key gives 64 octets.
				int n = (key.KeySize + 7) / 8 * 2;
				signature = EcPoint.Encode(signature, n);
				break;
			default:
				throw new CryptographicException(StringLookup.GetString(82700));
		}

		return signature;
	}
}
