/// <summary>
/// Converts elliptic-curve points between the uncompressed byte form 0x04 || X || Y and a KeyBlob
/// whose PublicData holds X and PrivateData holds Y. EncodePoint sizes each coordinate from the
/// curve's key size through FieldByteLength and rejects coordinates of any other length.
/// DecodePoint works out the coordinate length from the input alone via GetCoordinateLength.
/// </summary>
internal static class EcPointCodec
{
	public static int FieldByteLength(string curveName)
	{
		int length = AlgorithmNames.GetKeySize(curveName);
		while (true)
		{
			if (length != 0)
			{
				// Rounds the bit size up to whole bytes, e.g. 521 bits gives (521 + 7) / 8 = 66
				// bytes; a key size of zero throws instead.
				length = (length + 7) / 8;
				break;
			}
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89562) + curveName + StringLookup.GetString(93060));
		}
		return length;
	}

	public static KeyBlob DecodePoint(byte[] encoded)
	{
		int coordinateLength = GetCoordinateLength(encoded);
		KeyBlob result = default(KeyBlob);
		byte[] x = new byte[coordinateLength];
		byte[] y = new byte[coordinateLength];
		System.Array.Copy((System.Array)encoded, 1, (System.Array)x, 0, coordinateLength);
		System.Array.Copy((System.Array)encoded, 1 + coordinateLength, (System.Array)y, 0, coordinateLength);
		result.PublicData = x;
		result.PrivateData = y;
		return result;
	}

	public static byte[] EncodePoint(KeyBlob point, string curveName)
	{
		if (point.PublicData != null)
		{
			if (point.PrivateData != null)
			{
				int length = FieldByteLength(curveName);
				if (point.PublicData.Length != length || point.PrivateData.Length != length)
				{
					throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89320));
				}
				byte[] encoded = new byte[1 + length * 2];
				encoded[0] = 4;
				point.PublicData.CopyTo((System.Array)encoded, 1);
				point.PrivateData.CopyTo((System.Array)encoded, 1 + length);
				return encoded;
			}
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89542));
		}
		throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89542));
	}

	public static int GetCoordinateLength(byte[] encoded)
	{
		int totalLength = encoded.Length;
		while (true)
		{
			if (totalLength != 0)
			{
				int coordinateLength = encoded.Length / 2;
				// A valid point has odd length 2n + 1, e.g. 65 bytes gives n = 32 and 32 * 2 + 1 =
				// 65; an even length or a first byte other than 4 is rejected.
				if (encoded[0] != 4 || coordinateLength * 2 + 1 != encoded.Length)
				{
					throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89320));
				}
				return coordinateLength;
			}
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89343));
		}
	}
}
