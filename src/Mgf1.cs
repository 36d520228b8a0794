/// <summary>
/// Produces masks of any requested length by hashing the seed followed by a 4-byte big-endian
/// counter 0, 1, 2 and so on, then concatenating the digests, as in the MGF1 function of PKCS #1.
/// Each call creates one hash transform, resets it between blocks and disposes it at the end.
/// </summary>
internal class Mgf1
{
	private HashComputer2 hash;

	public Mgf1(HashComputer2 hashComputer)
	{
		hash = hashComputer;
	}

	public byte[] Generate(byte[] seed, int length)
	{
		return GenerateMask(seed, 0, seed.Length, length);
	}

	public byte[] GenerateMask(byte[] seed, int offset, int count, int length)
	{
		if (seed != null)
		{
			int requested = length;
			int minimum = 0;
			if (requested >= minimum)
			{
				byte[] mask = new byte[length];
				IHashAlgorithm hashAlgorithm = hash.CreateHashTransform();
				try
				{
					byte[] counter = new byte[4];
					int hashLength = hash.OutputBits / 8;
					int position = 0;
					int counterValue = 0;
					while (position < length)
					{
						WriteCounter(counterValue++, counter);
						hashAlgorithm.HashCore2(seed, offset, count);
						hashAlgorithm.HashCore2(counter, 0, 4);
						byte[] digest = hashAlgorithm.HashFinal2();
						hashAlgorithm.Reset();
						// The final block is truncated; e.g. 40 bytes from a 32-byte hash take all
						// of block 0 and the first 8 bytes of block 1, and a length of 0 returns
						// an empty array.
						int copyLength = System.Math.Min(hashLength, length - position);
						System.Buffer.BlockCopy((System.Array)digest, 0, (System.Array)mask, position, copyLength);
						position += hashLength;
					}
					return mask;
				}
				finally
				{
					if (hashAlgorithm != null)
					{
						hashAlgorithm.Dispose();
					}
				}
			}
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(89492), (object)length, StringLookup.GetString(55718));
		}
		throw new System.ArgumentNullException(StringLookup.GetString(89583), StringLookup.GetString(89578));
	}

	private void WriteCounter(int value, byte[] buffer)
	{
		buffer[3] = (byte)value;
		buffer[2] = (byte)(value >> 8);
		buffer[1] = (byte)(value >> 16);
		buffer[0] = (byte)(value >> 24);
	}

	public static byte[] Derive(Rebex.Security.Cryptography.HashingAlgorithmId algorithm, byte[] seed, int length)
	{
		// The hash computer lives only for this call, so the Mgf1 built on it is used once and not
		// kept.
		using (HashComputer2 hashComputer = new HashComputer2(algorithm))
		{
			return new Mgf1(hashComputer).Generate(seed, length);
		}
	}
}
