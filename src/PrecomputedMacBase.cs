/// <summary>
/// Builds, for derived classes, a table of 16-byte entries with one row per blockBits-bit slice of
/// a 128-bit block. The constructor fixes the table's shape, BuildTable fills it once from
/// hashSubkey, the GetOffset-based helpers copy entries in and out, and Dispose wipes it.
/// </summary>
internal abstract class PrecomputedMacBase : GhashBase
{
	protected byte[] precomputedTable;

	protected readonly int blockBits;

	protected readonly int blockCount;

	protected readonly int entryCount;

	protected readonly int entryShift;

	protected readonly BlockOperation blockOperation;

	protected PrecomputedMacBase(System.Security.Cryptography.ICryptoTransform a, int b, BlockOperation c) : base(a)
	{
		blockBits = b;
		blockCount = 128 / b;
		entryCount = 1 << b;
		// Each row is 2^(b+4) bytes, so b = 4 gives 32 rows of 16 entries and 256 bytes.
		entryShift = b + 4;
		blockOperation = c;
	}

	protected void BuildTable()
	{
		if (precomputedTable != null)
		{
			return;
		}
		precomputedTable = new byte[blockCount * entryCount * 16];
		for (int a = 0; a < blockCount; a = a + 1)
		{
			if (a == 0)
			{
				// Row 0 puts the subkey at index entryCount/2, and each lower power-of-two index
				// is MultiplyByX of the entry above it.
				CopyToTable(hashSubkey, 0, a, entryCount / 2);
				for (int b = entryCount / 4; b > 0; b >>= 1)
				{
					GhashBase.MultiplyByX(precomputedTable, GetOffset(a, b << 1), precomputedTable, GetOffset(a, b));
				}
			}
			else
			{
				// Later rows take their power-of-two entries from the previous row through
				// blockOperation.
				for (int i = 1; i <= entryCount / 2; i <<= 1)
				{
					blockOperation(precomputedTable, GetOffset(a - 1, i), precomputedTable, GetOffset(a, i));
				}
			}
			// Every other index becomes the XOR of its top power-of-two part and the rest of the
			// index. Index 0 stays zero from allocation.
			for (int m = 2; m <= entryCount / 2; m <<= 1)
			{
				for (int n = 1; n < m; n = n + 1)
				{
					ByteArrayUtilities.XorBlock(precomputedTable, GetOffset(a, m), precomputedTable, GetOffset(a, n), precomputedTable, GetOffset(a, m + n), 16);
				}
			}
		}
	}

	protected int GetOffset(int a, int b)
	{
		return (a << entryShift) + (b << 4);
	}

	protected void CopyToTable(byte[] a, int b, int c, int d)
	{
		System.Buffer.BlockCopy(a, b, precomputedTable, GetOffset(c, d), 16);
	}

	protected void CopyFromTable(int a, int b, byte[] c, int d)
	{
		System.Buffer.BlockCopy(precomputedTable, GetOffset(a, b), c, d, 16);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (!disposed && precomputedTable != null)
			{
				System.Array.Clear(precomputedTable, 0, precomputedTable.Length);
				precomputedTable = null;
			}
		}
		base.Dispose(disposing);
	}

	protected delegate void BlockOperation(byte[] source, int sourceOffset, byte[] destination, int destinationOffset);
}
