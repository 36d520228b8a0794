using System;
using System.Security.Cryptography;

/// <summary>
/// The Twofish block cipher: 128-bit blocks, keys of 128, 192 or 256 bits. Words are read and
/// written little-endian.
/// </summary>
internal class Cipher128Key : ICipherState
{
	private const int Rounds = 16;

	/// <summary>
	/// The 4-bit permutations t0..t3 that build the fixed byte permutation q0.
	/// </summary>
	private static readonly byte[][] Q0Nibbles = new byte[][]
	{
		new byte[] { 0x8, 0x1, 0x7, 0xD, 0x6, 0xF, 0x3, 0x2, 0x0, 0xB, 0x5, 0x9, 0xE, 0xC, 0xA, 0x4 },
		new byte[] { 0xE, 0xC, 0xB, 0x8, 0x1, 0x2, 0x3, 0x5, 0xF, 0x4, 0xA, 0x6, 0x7, 0x0, 0x9, 0xD },
		new byte[] { 0xB, 0xA, 0x5, 0xE, 0x6, 0xD, 0x9, 0x0, 0xC, 0x8, 0xF, 0x3, 0x2, 0x4, 0x7, 0x1 },
		new byte[] { 0xD, 0x7, 0xF, 0x4, 0x1, 0x2, 0x6, 0xE, 0x9, 0xB, 0x3, 0x0, 0x8, 0x5, 0xC, 0xA }
	};

	/// <summary>
	/// The 4-bit permutations t0..t3 that build the fixed byte permutation q1.
	/// </summary>
	private static readonly byte[][] Q1Nibbles = new byte[][]
	{
		new byte[] { 0x2, 0x8, 0xB, 0xD, 0xF, 0x7, 0x6, 0xE, 0x3, 0x1, 0x9, 0x4, 0x0, 0xA, 0xC, 0x5 },
		new byte[] { 0x1, 0xE, 0x2, 0xB, 0x4, 0xC, 0x3, 0x7, 0x6, 0xD, 0xA, 0x5, 0xF, 0x9, 0x0, 0x8 },
		new byte[] { 0x4, 0xC, 0x7, 0x5, 0x1, 0x6, 0x9, 0xA, 0x0, 0xE, 0xD, 0x8, 0x2, 0xB, 0x3, 0xF },
		new byte[] { 0xB, 0x9, 0x5, 0x1, 0xC, 0x3, 0xD, 0xE, 0x6, 0x4, 0x7, 0xF, 0x2, 0x0, 0x8, 0xA }
	};

	/// <summary>
	/// The MDS matrix over GF(2^8) with the polynomial x^8+x^6+x^5+x^3+1.
	/// </summary>
	private static readonly byte[,] Mds = new byte[4, 4]
	{
		{ 0x01, 0xEF, 0x5B, 0x5B },
		{ 0x5B, 0xEF, 0xEF, 0x01 },
		{ 0xEF, 0x5B, 0x01, 0xEF },
		{ 0xEF, 0x01, 0xEF, 0x5B }
	};

	/// <summary>
	/// The Reed-Solomon matrix over GF(2^8) with the polynomial x^8+x^6+x^3+x^2+1.
	/// </summary>
	private static readonly byte[,] Rs = new byte[4, 8]
	{
		{ 0x01, 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E },
		{ 0xA4, 0x56, 0x82, 0xF3, 0x1E, 0xC6, 0x68, 0xE5 },
		{ 0x02, 0xA1, 0xFC, 0xC1, 0x47, 0xAE, 0x3D, 0x19 },
		{ 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E, 0x03 }
	};

	private const int MdsPolynomial = 0x169;
	private const int RsPolynomial = 0x14D;

	private static readonly byte[] Q0 = BuildPermutation(Q0Nibbles);
	private static readonly byte[] Q1 = BuildPermutation(Q1Nibbles);

	/// <summary>
	/// The 40 round subkeys.
	/// </summary>
	private readonly uint[] subkeys = new uint[40];

	/// <summary>
	/// The key-dependent S-boxes combined with the MDS columns, one table of 256 words per input
	/// byte of g.
	/// </summary>
	private readonly uint[,] sbox = new uint[4, 256];

	public Cipher128Key(byte[] key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		int k = key.Length / 8;
		uint[] even = new uint[k];
		uint[] odd = new uint[k];
		uint[] sKey = new uint[k];
		for (int i = 0; i < k; i++)
		{
			even[i] = ReadUInt32(key, 8 * i);
			odd[i] = ReadUInt32(key, 8 * i + 4);
			// The S-box key words are used in reverse order.
			sKey[k - 1 - i] = ReedSolomon(key, 8 * i);
		}

		for (int i = 0; i < 20; i++)
		{
			uint a = H((uint)(2 * i) * 0x01010101u, even);
			uint b = RotateLeft(H((uint)(2 * i + 1) * 0x01010101u, odd), 8);
			subkeys[2 * i] = a + b;
			subkeys[2 * i + 1] = RotateLeft(a + 2 * b, 9);
		}

		for (int x = 0; x < 256; x++)
		{
			for (int column = 0; column < 4; column++)
			{
				byte y = Permute(column, (byte)x, sKey);
				sbox[column, x] = MultiplyColumn(column, y);
			}
		}
	}

	public int BlockSize
	{
		get { return 16; }
	}

	public static KeySizes[] GetLegalKeySizes()
	{
		return new KeySizes[] { new KeySizes(128, 256, 64) };
	}

	public static KeySizes[] GetLegalBlockSizes()
	{
		return new KeySizes[] { new KeySizes(128, 128, 0) };
	}

	public void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset)
	{
		uint r0 = ReadUInt32(input, inputOffset) ^ subkeys[0];
		uint r1 = ReadUInt32(input, inputOffset + 4) ^ subkeys[1];
		uint r2 = ReadUInt32(input, inputOffset + 8) ^ subkeys[2];
		uint r3 = ReadUInt32(input, inputOffset + 12) ^ subkeys[3];

		for (int round = 0; round < Rounds; round += 2)
		{
			uint t0 = G(r0);
			uint t1 = G(RotateLeft(r1, 8));
			r2 = RotateRight(r2 ^ (t0 + t1 + subkeys[2 * round + 8]), 1);
			r3 = RotateLeft(r3, 1) ^ (t0 + 2 * t1 + subkeys[2 * round + 9]);

			t0 = G(r2);
			t1 = G(RotateLeft(r3, 8));
			r0 = RotateRight(r0 ^ (t0 + t1 + subkeys[2 * round + 10]), 1);
			r1 = RotateLeft(r1, 1) ^ (t0 + 2 * t1 + subkeys[2 * round + 11]);
		}

		WriteUInt32(r2 ^ subkeys[4], output, outputOffset);
		WriteUInt32(r3 ^ subkeys[5], output, outputOffset + 4);
		WriteUInt32(r0 ^ subkeys[6], output, outputOffset + 8);
		WriteUInt32(r1 ^ subkeys[7], output, outputOffset + 12);
	}

	public void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset)
	{
		uint r2 = ReadUInt32(input, inputOffset) ^ subkeys[4];
		uint r3 = ReadUInt32(input, inputOffset + 4) ^ subkeys[5];
		uint r0 = ReadUInt32(input, inputOffset + 8) ^ subkeys[6];
		uint r1 = ReadUInt32(input, inputOffset + 12) ^ subkeys[7];

		for (int round = Rounds - 2; round >= 0; round -= 2)
		{
			uint t0 = G(r2);
			uint t1 = G(RotateLeft(r3, 8));
			r0 = RotateLeft(r0, 1) ^ (t0 + t1 + subkeys[2 * round + 10]);
			r1 = RotateRight(r1 ^ (t0 + 2 * t1 + subkeys[2 * round + 11]), 1);

			t0 = G(r0);
			t1 = G(RotateLeft(r1, 8));
			r2 = RotateLeft(r2, 1) ^ (t0 + t1 + subkeys[2 * round + 8]);
			r3 = RotateRight(r3 ^ (t0 + 2 * t1 + subkeys[2 * round + 9]), 1);
		}

		WriteUInt32(r0 ^ subkeys[0], output, outputOffset);
		WriteUInt32(r1 ^ subkeys[1], output, outputOffset + 4);
		WriteUInt32(r2 ^ subkeys[2], output, outputOffset + 8);
		WriteUInt32(r3 ^ subkeys[3], output, outputOffset + 12);
	}

	private uint G(uint x)
	{
		return sbox[0, x & 0xFF] ^ sbox[1, (x >> 8) & 0xFF] ^ sbox[2, (x >> 16) & 0xFF] ^ sbox[3, x >> 24];
	}

	/// <summary>
	/// The function h: every byte of x goes through the q permutations mixed with the bytes of
	/// the key words, and the result is multiplied by the MDS matrix.
	/// </summary>
	private static uint H(uint x, uint[] key)
	{
		uint result = 0;
		for (int column = 0; column < 4; column++)
		{
			byte y = Permute(column, (byte)(x >> (8 * column)), key);
			result ^= MultiplyColumn(column, y);
		}
		return result;
	}

	/// <summary>
	/// The chain of q permutations of h for the byte in the given position, keyed by the bytes of
	/// that position in the key words (last word first).
	/// </summary>
	private static byte Permute(int column, byte y, uint[] key)
	{
		int k = key.Length;
		int shift = 8 * column;
		if (k == 4)
		{
			y = (byte)((column == 0 || column == 3 ? Q1[y] : Q0[y]) ^ (key[3] >> shift));
		}
		if (k >= 3)
		{
			y = (byte)((column == 0 || column == 1 ? Q1[y] : Q0[y]) ^ (key[2] >> shift));
		}
		switch (column)
		{
			case 0:
				return Q1[(byte)(Q0[(byte)(Q0[y] ^ (key[1] >> shift))] ^ (key[0] >> shift))];
			case 1:
				return Q0[(byte)(Q0[(byte)(Q1[y] ^ (key[1] >> shift))] ^ (key[0] >> shift))];
			case 2:
				return Q1[(byte)(Q1[(byte)(Q0[y] ^ (key[1] >> shift))] ^ (key[0] >> shift))];
			default:
				return Q0[(byte)(Q1[(byte)(Q1[y] ^ (key[1] >> shift))] ^ (key[0] >> shift))];
		}
	}

	/// <summary>
	/// Multiplies the byte by the given column of the MDS matrix.
	/// </summary>
	private static uint MultiplyColumn(int column, byte y)
	{
		uint result = 0;
		for (int row = 0; row < 4; row++)
			result |= (uint)Multiply(Mds[row, column], y, MdsPolynomial) << (8 * row);
		return result;
	}

	/// <summary>
	/// Multiplies eight key bytes by the Reed-Solomon matrix, giving one S-box key word.
	/// </summary>
	private static uint ReedSolomon(byte[] key, int offset)
	{
		uint result = 0;
		for (int row = 0; row < 4; row++)
		{
			int value = 0;
			for (int column = 0; column < 8; column++)
				value ^= Multiply(Rs[row, column], key[offset + column], RsPolynomial);
			result |= (uint)value << (8 * row);
		}
		return result;
	}

	private static int Multiply(int a, int b, int polynomial)
	{
		int result = 0;
		while (b != 0)
		{
			if ((b & 1) != 0)
				result ^= a;
			a <<= 1;
			if ((a & 0x100) != 0)
				a ^= polynomial;
			b >>= 1;
		}
		return result;
	}

	private static byte[] BuildPermutation(byte[][] t)
	{
		byte[] q = new byte[256];
		for (int x = 0; x < 256; x++)
		{
			int a = x >> 4;
			int b = x & 0xF;
			int a1 = a ^ b;
			int b1 = (a ^ RotateNibble(b) ^ (a << 3)) & 0xF;
			int a2 = t[0][a1];
			int b2 = t[1][b1];
			int a3 = a2 ^ b2;
			int b3 = (a2 ^ RotateNibble(b2) ^ (a2 << 3)) & 0xF;
			int a4 = t[2][a3];
			int b4 = t[3][b3];
			q[x] = (byte)(b4 << 4 | a4);
		}
		return q;
	}

	private static int RotateNibble(int value)
	{
		return ((value >> 1) | (value << 3)) & 0xF;
	}

	private static uint RotateLeft(uint value, int count)
	{
		return (value << count) | (value >> (32 - count));
	}

	private static uint RotateRight(uint value, int count)
	{
		return (value >> count) | (value << (32 - count));
	}

	private static uint ReadUInt32(byte[] buffer, int offset)
	{
		return buffer[offset] | (uint)buffer[offset + 1] << 8 | (uint)buffer[offset + 2] << 16 | (uint)buffer[offset + 3] << 24;
	}

	private static void WriteUInt32(uint value, byte[] buffer, int offset)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}
}
