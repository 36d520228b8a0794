/// <summary>
/// Builds and checks OAEP-style padding for a block of keyLength bytes, using the supplied hash
/// both for the label digest and, through Mgf1, for masking. The layout is a zero byte, a
/// hash-length seed, then a data block of label hash, zero padding, a 0x01 marker and the message.
/// The data block is masked with MGF1 of the random seed, and the seed is then masked with MGF1 of
/// the masked data block. DecryptCore reverses this order, unmasking the seed first and then the
/// data block, and rejects any malformed result with a single exception.
/// </summary>
internal class IesEngine
{
	private static readonly byte[] EmptyLabel = new byte[0];

	private HashComputer2 hash;

	private Mgf1 mgf;

	public IesEngine(HashComputer2 hashComputer, Mgf1 maskGenerator)
	{
		hash = hashComputer;
		mgf = maskGenerator;
	}

	public byte[] Encrypt(int keyLength, byte[] message, byte[] label)
	{
		return EncryptCore(keyLength, message, 0, message.Length, label);
	}

	public byte[] EncryptCore(int keyLength, byte[] message, int offset, int count, byte[] label)
	{
		if (message != null)
		{
			byte[] actualLabel = label;
			if (label == null)
			{
				actualLabel = EmptyLabel;
			}
			int encodedLength = keyLength;
			int hashLength = hash.OutputBits / 8;
			int messageLength = count;
			// Room left for zero padding; e.g. a 256-byte block with a 32-byte hash fits messages
			// of up to 256 - 64 - 2 = 190 bytes, and a longer message makes this negative and
			// throws.
			int paddingLength = encodedLength - 2 * hashLength - 2 - messageLength;
			if (encodedLength >= 2 * hashLength + 2)
			{
				if (paddingLength >= 0)
				{
					byte[] encoded = new byte[encodedLength];
					byte[] labelHash = hash.ComputeHash(actualLabel);
					byte[] padding = new byte[paddingLength];
					byte[] seed = FeatureFlags2.GetRandomBytes(hashLength);
					// One mask covers label hash, padding, the 0x01 marker and message, which is
					// the block length minus the leading zero byte and the seed.
					byte[] dataMask = mgf.Generate(seed, hashLength + paddingLength + 1 + messageLength);
					int maskPosition = 0;
					int outputPosition = hashLength + 1;
					XorIntoRef(labelHash, 0, dataMask, maskPosition, encoded, ref outputPosition, hashLength);
					maskPosition += hashLength;
					XorIntoRef(padding, 0, dataMask, maskPosition, encoded, ref outputPosition, paddingLength);
					maskPosition += paddingLength;
					encoded[outputPosition++] = (byte)(dataMask[maskPosition++] ^ 1);
					XorIntoRef(message, offset, dataMask, maskPosition, encoded, ref outputPosition, messageLength);
					// This must run after the data block is fully written, because the seed mask
					// is derived from the masked data block; encoded[0] stays zero from
					// allocation.
					byte[] seedMask = mgf.GenerateMask(encoded, hashLength + 1, dataMask.Length, hashLength);
					XorInto(seed, 0, seedMask, 0, encoded, 1, hashLength);
					return encoded;
				}
				throw new System.ArgumentException(StringLookup.GetString(89510), StringLookup.GetString(11992));
			}
			throw new System.ArgumentException(StringLookup.GetString(89479), StringLookup.GetString(87212));
		}
		throw new System.ArgumentNullException(StringLookup.GetString(11992), StringLookup.GetString(89578));
	}

	public byte[] Decrypt(int keyLength, byte[] data)
	{
		return DecryptCore(keyLength, data, EmptyLabel);
	}

	public byte[] DecryptCore(int keyLength, byte[] data, byte[] label)
	{
		if (data != null)
		{
			byte[] actualLabel = label;
			// Unlike EncryptCore, a null label is not replaced by the empty label here and throws
			// instead.
			if (label != null)
			{
				int dataLength = data.Length;
				int encodedLength = keyLength;
				if (dataLength == encodedLength)
				{
					int hashLength = hash.OutputBits / 8;
					if (encodedLength >= 2 * hashLength + 2)
					{
						byte[] labelHash = hash.ComputeHash(label);
						byte[] encoded = data;
						byte[] seedMask = mgf.GenerateMask(encoded, hashLength + 1, encodedLength - (hashLength + 1), hashLength);
						byte[] seed = new byte[hashLength];
						XorInto(encoded, 1, seedMask, 0, seed, 0, hashLength);
						byte[] dataMask = mgf.Generate(seed, encodedLength - (hashLength + 1));
						byte[] block = new byte[dataMask.Length];
						XorInto(encoded, hashLength + 1, dataMask, 0, block, 0, block.Length);
						// Each check only sets the flag, so a bad leading byte, a wrong label hash
						// and bad padding all end in the same exception.
						bool invalid = false;
						if (encoded[0] != 0)
						{
							invalid = true;
						}
						if (!ByteArrayUtilities.RangeEqualsConstantTime(labelHash, 0, block, 0, hashLength))
						{
							invalid = true;
						}
						int position = hashLength;
						while (position < block.Length)
						{
							if (block[position] != 1)
							{
								if (block[position] != 0)
								{
									invalid = true;
								}
								position++;
								continue;
							}
							break;
						}
						// Steps past the 0x01 marker; if no marker was found, or it is the last
						// byte of the block, the block is flagged invalid.
						if ((position = position + 1) >= block.Length)
						{
							invalid = true;
						}
						if (invalid)
						{
							throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(89648));
						}
						return ByteArrayUtilities.Slice(block, position, block.Length - position);
					}
					throw new System.ArgumentException(StringLookup.GetString(89479), StringLookup.GetString(89660));
				}
				throw new System.ArgumentException(StringLookup.GetString(89714), StringLookup.GetString(89671));
			}
			throw new System.ArgumentNullException(StringLookup.GetString(89720), StringLookup.GetString(89578));
		}
		throw new System.ArgumentNullException(StringLookup.GetString(89671), StringLookup.GetString(89578));
	}

	private void XorInto(byte[] first, int firstOffset, byte[] second, int secondOffset, byte[] output, int outputOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			output[outputOffset++] = (byte)(first[firstOffset++] ^ second[secondOffset++]);
		}
	}

	private void XorIntoRef(byte[] first, int firstOffset, byte[] second, int secondOffset, byte[] output, ref int outputOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			output[outputOffset++] = (byte)(first[firstOffset++] ^ second[secondOffset++]);
		}
	}
}
