/*
 * Derives key bytes from a password and a salt using SHA-512 and a Blowfish-based TransformBlock.
 * For each output block, the salt is hashed with a block counter and passed with the password's
 * hash through TransformBlock. That round repeats as many times as requested, and the results are
 * XOR-ed together. Bytes from successive blocks are interleaved into the output rather than
 * concatenated. The DeriveBytes wrapper derives the whole requested length on the first GetBytes
 * call and hands it out from a position that Reset rewinds.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

internal class Pkcs12KeyDerivation : DeriveBytes
{
	private const int OutputBlockSize = 32;

	private readonly byte[] password;

	private readonly int outputLength;

	private byte[] derivedBytes;

	private int position;

	private byte[] salt;

	private int iterationCount;

	public byte[] Salt
	{
		get
		{
			return salt;
		}
		private set
		{
			salt = value;
		}
	}

	public int IterationCount
	{
		get
		{
			return iterationCount;
		}
		private set
		{
			iterationCount = value;
		}
	}

	/// <summary>
	/// The string form encodes the password as UTF-8 before the checks run.
	/// </summary>
	public Pkcs12KeyDerivation(string password, byte[] salt, int iterations, int outputLength)
		: this(Encoding.UTF8.GetBytes(password), salt, iterations, outputLength)
	{
	}

	public Pkcs12KeyDerivation(byte[] password, byte[] salt, int iterations, int outputLength)
	{
		if (password == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(25626));
		}
		if (password.Length == 0)
		{
			throw new ArgumentException(StringLookup.GetString(76559));
		}
		if (salt == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76597));
		}
		if (salt.Length == 0)
		{
			throw new ArgumentException(StringLookup.GetString(76592));
		}
		if (iterations < 1)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(76762), StringLookup.GetString(76751));
		}
		if (outputLength < 1)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(87212), StringLookup.GetString(76703));
		}
		this.password = password;
		Salt = salt;
		IterationCount = iterations;
		this.outputLength = outputLength;
	}

	private static HashComputer2 CreateHash()
	{
		return new HashComputer2(HashingAlgorithmId.SHA512);
	}

	public static byte[] DeriveKey(byte[] password, byte[] salt, int keyLength, int rounds)
	{
		if (password == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(25626));
		}
		if (password.Length == 0)
		{
			throw new ArgumentException(StringLookup.GetString(76559));
		}
		if (salt == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76597));
		}
		if (salt.Length == 0)
		{
			throw new ArgumentException(StringLookup.GetString(76592));
		}
		if (keyLength < 1)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(87212), StringLookup.GetString(76731));
		}
		if (rounds < 1)
		{
			throw new ArgumentOutOfRangeException(StringLookup.GetString(78935), StringLookup.GetString(78928));
		}
		byte[] output = new byte[keyLength];
		byte[] block = new byte[OutputBlockSize];
		// stride is the number of 32-byte blocks needed and amount is the number of bytes each
		// block supplies. For 48 bytes, stride = 2 and amount = 24, so block 1 fills indices 0, 2,
		// …, 46 and block 2 fills 1, 3, …, 47.
		int stride = (keyLength - 1) / block.Length + 1;
		int amount = (keyLength - 1) / stride + 1;
		byte[] countBytes = new byte[4];
		byte[] passwordHash = CreateHash().ComputeHash(password);
		int remaining = keyLength;
		for (int count = 1; remaining > 0; count++)
		{
			// The counter starts at 1, is written into countBytes and is hashed after the salt, so
			// each block gets a different salt hash.
			FeatureFlags2.WriteUInt32BigEndian((uint)count, countBytes, 0);
			byte[] saltHash;
			using (HashComputer2 hashComputer = CreateHash())
			{
				IHashAlgorithm transform = hashComputer.CreateHashTransform();
				transform.HashCore2(salt, 0, salt.Length);
				transform.HashCore2(countBytes, 0, countBytes.Length);
				saltHash = transform.HashFinal2();
			}
			byte[] roundOutput = TransformBlock(passwordHash, saltHash);
			Array.Copy(roundOutput, block, block.Length);
			// Each further round hashes the previous round's output to form the new salt hash and
			// XORs the new output into the block. With rounds = 1, the block is just the first
			// transform's output.
			for (int round = 1; round < rounds; round++)
			{
				saltHash = CreateHash().ComputeHash(roundOutput);
				roundOutput = TransformBlock(passwordHash, saltHash);
				for (int k = 0; k < block.Length; k++)
				{
					block[k] ^= roundOutput[k];
				}
			}
			// The final block may supply fewer bytes than amount, and the index check stops writes
			// past keyLength.
			amount = Math.Min(amount, remaining);
			int written;
			for (written = 0; written < amount; written++)
			{
				int index = written * stride + (count - 1);
				if (index >= keyLength)
				{
					break;
				}
				output[index] = block[written];
			}
			remaining -= written;
		}
		return output;
	}

	/// <summary>
	/// Seeds a fresh Blowfish state from both hashes, then alternates 64 zero-state expansions
	/// using the salt words and the password words. It then processes the 32-byte constant 64 times
	/// in 8-byte blocks. Finally it reverses each 4-byte group, so bytes a b c d come out as d c b
	/// a.
	/// </summary>
	public static byte[] TransformBlock(byte[] passwordHash, byte[] saltHash)
	{
		byte[] array = new byte[32]
		{
			79, 120, 121, 99, 104, 114, 111, 109, 97, 116,
			105, 99, 66, 108, 111, 119, 102, 105, 115, 104, 83, 119,
			97, 116, 68, 121, 110, 97, 109, 105, 116, 101
		};
		BlowfishCipher blowfish = new BlowfishCipher();
		RepeatingWords saltWords = new RepeatingWords(saltHash);
		RepeatingWords passwordWords = new RepeatingWords(passwordHash);
		blowfish.ExpandState(saltWords, passwordWords);
		for (int i = 0; i < 64; i++)
		{
			blowfish.ExpandZeroState(saltWords);
			blowfish.ExpandZeroState(passwordWords);
		}
		for (int j = 0; j < 64; j++)
		{
			for (int k = 0; k < array.Length; k += 8)
			{
				blowfish.ProcessBlock(array, k, false);
			}
		}
		for (int num = 0; num < array.Length; num += 4)
		{
			byte b = array[num];
			array[num] = array[num + 3];
			array[num + 3] = b;
			b = array[num + 1];
			array[num + 1] = array[num + 2];
			array[num + 2] = b;
		}
		return array;
	}

	/// <summary>
	/// The full outputLength is derived only on the first call. A request larger than what remains
	/// throws, and after Reset the same bytes are returned again from the start.
	/// </summary>
	public override byte[] GetBytes(int cb)
	{
		int available = outputLength - position;
		if (cb > available)
		{
			throw new ArgumentException(StringLookup.GetString(78948), StringLookup.GetString(78861));
		}
		if (derivedBytes == null)
		{
			derivedBytes = DeriveKey(password, Salt, outputLength, IterationCount);
		}
		byte[] array = new byte[cb];
		Array.Copy(derivedBytes, position, array, 0, cb);
		position += cb;
		return array;
	}

	public override void Reset()
	{
		position = 0;
	}
}
