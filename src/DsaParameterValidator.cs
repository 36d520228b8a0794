/*
 * Holds the magic values and checks shared by both DSA blob codecs, with error text looked up by
 * number through StringLookup.
 */
using System.Security.Cryptography;

internal static class DsaParameterValidator
{
	public const byte MaxByteValue = 0xff;
	public const string InvalidParametersMessage = "Invalid dsa parameters.";
	public const int SeedLength = 20;

	public const int BCRYPT_DSA_PUBLIC_MAGIC = 0x42505344;
	public const int BCRYPT_DSA_PRIVATE_MAGIC = 0x56505344;
	public const int BCRYPT_DSA_PUBLIC_MAGIC_V2 = 0x32425044;
	public const int BCRYPT_DSA_PRIVATE_MAGIC_V2 = 0x32565044;

	const string ExpectedPrivateKeyMessage = "Expected BCRYPT_DSAKEY_BLOB with private key.";
	const string ExpectedPublicKeyMessage = "Expected BCRYPT_DSAKEY_BLOB with public key.";

	/// <summary>
	/// Consumes the first Int32 from the reader, so callers read the next field right after it.
	/// Either version's magic is accepted, but its kind must match isPrivate, and an unknown magic
	/// reports the message for the expected kind.
	/// </summary>
	public static void ValidateHeader(BinaryBuffer reader, bool isPrivate)
	{
		var blobType = reader.ReadInt32();

		switch (blobType)
		{
			case BCRYPT_DSA_PUBLIC_MAGIC:
			case BCRYPT_DSA_PUBLIC_MAGIC_V2:
				if (isPrivate)
					throw new CryptographicException(StringLookup.GetString(74902));
				break;

			case BCRYPT_DSA_PRIVATE_MAGIC:
			case BCRYPT_DSA_PRIVATE_MAGIC_V2:
				if (!isPrivate)
					throw new CryptographicException(StringLookup.GetString(74920));
				break;

			default:
				throw new CryptographicException(StringLookup.GetString(isPrivate ? 74902 : 74920));
		}
	}

	public static void RequirePrivateKey(ref DSAParameters dsaParam)
	{
		// check that the key is private key.
		if (dsaParam.X == null)
			throw new CryptographicException(StringLookup.GetString(75131));
	}

	/// <summary>
	/// Y is required only when isPrivate is false; X is checked separately by RequirePrivateKey.
	/// </summary>
	public static void ValidateParameters(ref DSAParameters dsaParam, bool isPrivate)
	{
		if (dsaParam.P == null || dsaParam.Q == null || dsaParam.G == null || (!isPrivate && dsaParam.Y == null))
			throw new CryptographicException(StringLookup.GetString(75131));
	}
}
