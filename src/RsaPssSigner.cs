/// <summary>
/// Signs and verifies precomputed message hashes with RSA using PSS-style encoding. The hash is
/// combined with a random salt of fixed length and hashed again. That digest both masks the salt
/// block through Mgf1 and is stored in the encoded message, which ends in 0xBC. Sign applies the
/// RSA private operation through DecryptValue, while Verify applies the public operation through
/// EncryptValue and rebuilds the digest from the recovered salt.
/// </summary>
internal class RsaPssSigner
{
	private readonly HashComputer2 hashAlgorithm;

	private readonly Mgf1 mgf;

	private readonly int saltLength;

	private readonly int hashLength;

	public RsaPssSigner(HashComputer2 hashComputer, Mgf1 maskGenerator, int salt)
	{
		hashAlgorithm = hashComputer;
		mgf = maskGenerator;
		saltLength = salt;
		hashLength = hashComputer.OutputBits / 8;
	}

	public byte[] Sign(System.Security.Cryptography.RSA rsa, byte[] messageHash)
	{
		if (messageHash != null)
		{
			int keySize = rsa.KeySize;
			int encodedBits;
			int encodedLength;
			GetEncodedLength(keySize, out encodedBits, out encodedLength);
			int availableLength = encodedLength;
			int requiredLength = hashLength + saltLength + 2;
			if (availableLength >= requiredLength)
			{
				byte[] encoded = new byte[encodedLength];
				byte[] mHash = messageHash;
				byte[] salt = FeatureFlags2.GetRandomBytes(saltLength);
				// The hashed input is eight zero bytes, the message hash and the salt.
				byte[] digest = HashData(ByteArrayUtilities.ConcatenateArrays(new byte[][] { new byte[8], mHash, salt }));
				int paddingLength = encodedLength - saltLength - hashLength - 2;
				byte[] block = ByteArrayUtilities.ConcatenateArrays(new byte[][] { new byte[paddingLength], new byte[1] { 1 }, salt });
				byte[] blockMask = mgf.Generate(digest, encodedLength - hashLength - 1);
				Xor(block, 0, blockMask, 0, encoded, 0, block.Length);
				System.Buffer.BlockCopy((System.Array)digest, 0, (System.Array)encoded, block.Length, hashLength);
				encoded[encodedLength - 1] = 188;
				int unusedBits = 8 * encodedLength - encodedBits;
				// Clears the top unusedBits bits so the encoded value stays below the modulus;
				// e.g. a 2048-bit key gives encodedBits 2047, encodedLength 256 and unusedBits 1,
				// clearing only the highest bit.
				encoded[0] = (byte)((encoded[0] << unusedBits & 255) >> unusedBits);
				byte[] signature = rsa.DecryptValue(encoded);
				return ByteArrayUtilities.PadLeft(signature, encodedLength);
			}
			throw new System.ArgumentException(StringLookup.GetString(89479), StringLookup.GetString(87212));
		}
		throw new System.ArgumentNullException(StringLookup.GetString(11310), StringLookup.GetString(89578));
	}

	public bool Verify(System.Security.Cryptography.RSA rsa, byte[] messageHash, byte[] signature)
	{
		if (signature != null)
		{
			int keySize = ((System.Security.Cryptography.AsymmetricAlgorithm)rsa).KeySize;
			int signatureLength = signature.Length;
			GetEncodedLength(keySize, out var encodedBits, out var encodedLength);
			if (signatureLength == encodedLength && encodedLength >= hashLength + saltLength + 2)
			{
				byte[] decoded = rsa.EncryptValue(signature);
				decoded = ByteArrayUtilities.PadLeft(decoded, encodedLength);
				if (decoded[encodedLength - 1] != 188)
				{
					return false;
				}
				byte[] encoded = decoded;
				int unusedBits = 8 * encodedLength - encodedBits;
				// The bits that Sign cleared must be zero in a genuine signature; with unusedBits
				// 0 the shift by 8 leaves nothing to test.
				if (encoded[0] >> 8 - unusedBits != 0)
				{
					return false;
				}
				int blockLength = encodedLength - hashLength - 1;
				// The mask is regenerated from the stored digest, which sits right after the
				// masked block.
				byte[] blockMask = mgf.GenerateMask(encoded, blockLength, hashLength, blockLength);
				byte[] block = new byte[blockLength];
				Xor(encoded, 0, blockMask, 0, block, 0, blockLength);
				// Clears the same top bits as Sign, because the unmasked block may have them set.
				block[0] = (byte)((block[0] << unusedBits & 255) >> unusedBits);
				int paddingLength = encodedLength - hashLength - saltLength - 2;
				// The unmasked block must be zero padding, a single 0x01, and then exactly
				// saltLength bytes of salt.
				if (block[paddingLength] != 1)
				{
					return false;
				}
				for (int i = 0; i < paddingLength; i++)
				{
					if (block[i] != 0)
					{
						return false;
					}
				}
				byte[] salt = ByteArrayUtilities.Slice(block, blockLength - saltLength, saltLength);
				return ByteArrayUtilities.RangeEquals(encoded, blockLength, HashData(ByteArrayUtilities.ConcatenateArrays(new byte[][] { new byte[8], messageHash, salt })), 0, hashLength);
			}
			return false;
		}
		throw new System.ArgumentNullException(StringLookup.GetString(11305), StringLookup.GetString(89578));
	}

	private void Xor(byte[] first, int firstOffset, byte[] second, int secondOffset, byte[] output, int outputOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			output[outputOffset++] = (byte)(first[firstOffset++] ^ second[secondOffset++]);
		}
	}

	private byte[] HashData(byte[] data)
	{
		return hashAlgorithm.ComputeHash(data);
	}

	private void GetEncodedLength(int keySize, out int encodedBits, out int encodedLength)
	{
		encodedBits = keySize - 1;
		encodedLength = (encodedBits + 7) / 8;
	}
}
