internal class MacTransform : GhashBase
{
	public MacTransform(System.Security.Cryptography.ICryptoTransform a) : base(a)
	{
	}

	/// <summary>
	/// Multiplies the block in a by the subkey held in hashSubkey and writes the 16-byte product to b.
	/// </summary>
	protected override void ComputeTag(byte[] a, byte[] b)
	{
		MultiplyBySubkey(a, hashSubkey, b);
	}

	private void MultiplyBySubkey(byte[] a, byte[] b, byte[] c)
	{
		int byteIndex = 0;
		int bitMask = 128;
		// Bits are consumed most significant first: bit mask 128 of byte 0, then down to mask 1,
		// then the next byte.
		if (ReadNextBit(a, ref byteIndex, ref bitMask))
		{
			System.Buffer.BlockCopy(b, 0, product, 0, 16);
		}
		else
		{
			System.Array.Clear(product, 0, 16);
		}
		GhashBase.MultiplyByX(b, 0, multiple, 0);
		// The first and last of the 128 bits are handled outside the loop, so it runs for 126
		// bits.
		for (int j = 1; j < 127; j = j + 1)
		{
			if (ReadNextBit(a, ref byteIndex, ref bitMask))
			{
				Xor(product, multiple, product);
			}
			GhashBase.MultiplyByX(multiple, 0, multiple, 0);
		}
		// The last bit writes straight into c, so no further shift of multiple is done.
		if (ReadNextBit(a, ref byteIndex, ref bitMask))
		{
			Xor(product, multiple, c);
			return;
		}
		System.Buffer.BlockCopy(product, 0, c, 0, 16);
	}

	private static bool ReadNextBit(byte[] a, ref int i, ref int j)
	{
		bool result = (a[i] & j) != 0;
		if (j != 1)
		{
			j >>= 1;
		}
		else
		{
			i++;
			j = 128;
		}
		return result;
	}
}
