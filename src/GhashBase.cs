using System;
using System.Security.Cryptography;

/// <summary>
/// GHASH of GCM (NIST SP 800-38D): each 16-byte block is XORed into the state, which is then
/// multiplied by the hash subkey H = E(K, 0^128) in GF(2^128). Derived classes supply the
/// multiplication. A partial last block is padded with zeros.
/// </summary>
internal abstract class GhashBase : IHashAlgorithm, IDisposable
{
	/// <summary>
	/// The hash subkey H.
	/// </summary>
	protected readonly byte[] hashSubkey;

	/// <summary>
	/// Scratch block for the running product.
	/// </summary>
	protected readonly byte[] product = new byte[16];

	/// <summary>
	/// Scratch block for the successive multiples H * x^i.
	/// </summary>
	protected readonly byte[] multiple = new byte[16];

	protected bool disposed;

	private readonly byte[] state = new byte[16];

	private readonly byte[] block = new byte[16];

	private int blockFilled;

	/// <summary>
	/// cipher encrypts one block under the GCM key; it gives the hash subkey.
	/// </summary>
	protected GhashBase(ICryptoTransform cipher)
	{
		hashSubkey = new byte[16];
		cipher.TransformBlock(new byte[16], 0, 16, hashSubkey, 0);
	}

	/// <summary>
	/// Writes a * H to b; a and b may be the same array.
	/// </summary>
	protected abstract void ComputeTag(byte[] a, byte[] b);

	/// <summary>
	/// c = a XOR b over 16 bytes.
	/// </summary>
	protected static void Xor(byte[] a, byte[] b, byte[] c)
	{
		ByteArrayUtilities.XorBlock(a, 0, b, 0, c, 0, 16);
	}

	/// <summary>
	/// Multiplies the 16-byte block at source by x: a right shift in GCM's bit order, reduced by
	/// R = 0xE1 || 0^120 when the last bit falls out.
	/// </summary>
	protected static void MultiplyByX(byte[] source, int sourceOffset, byte[] destination, int destinationOffset)
	{
		bool carry = (source[sourceOffset + 15] & 1) != 0;
		for (int i = 15; i > 0; i--)
			destination[destinationOffset + i] = (byte)((source[sourceOffset + i] >> 1) | (source[sourceOffset + i - 1] << 7));
		destination[destinationOffset] = (byte)(source[sourceOffset] >> 1);
		if (carry)
			destination[destinationOffset] ^= 0xE1;
	}

	public int HashSize
	{
		get { return 128; }
	}

	public void HashCore2(byte[] buffer, int offset, int count)
	{
		while (count > 0)
		{
			int n = Math.Min(16 - blockFilled, count);
			Buffer.BlockCopy(buffer, offset, block, blockFilled, n);
			blockFilled += n;
			offset += n;
			count -= n;
			if (blockFilled == 16)
				ProcessBlock();
		}
	}

	public byte[] HashFinal2()
	{
		if (blockFilled > 0)
		{
			Array.Clear(block, blockFilled, 16 - blockFilled);
			ProcessBlock();
		}
		byte[] result = (byte[])state.Clone();
		Reset();
		return result;
	}

	public void Reset()
	{
		Array.Clear(state, 0, 16);
		Array.Clear(block, 0, 16);
		blockFilled = 0;
	}

	private void ProcessBlock()
	{
		Xor(state, block, state);
		ComputeTag(state, state);
		blockFilled = 0;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing && !disposed)
		{
			Array.Clear(hashSubkey, 0, 16);
			Array.Clear(product, 0, 16);
			Array.Clear(multiple, 0, 16);
			Reset();
			disposed = true;
		}
	}
}
