/// <summary>
/// Tables and Huffman tree building for DeflateCodec: the fixed trees, the length and distance
/// bases of RFC 1951, and canonical codes turned into binary trees that are walked one bit at a
/// time, most significant code bit first. A PacketLocation entry holds one code: Length is the code
/// length and Offset the code.
/// </summary>
internal static class HuffmanTreeBuilder
{
	internal static readonly int[] CodeLengthOrder = HuffmanTables.CodeLengthOrder;

	internal static readonly int[] DistanceBase = new int[] {
		1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
		257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
		8193, 12289, 16385, 24577 };

	internal static readonly int[] DistanceExtraBits = new int[] {
		0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6,
		7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };

	private static readonly int[] LengthBase = new int[] {
		3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
		35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };

	/// <summary>
	/// Trees of the fixed codes.
	/// </summary>
	internal static readonly HuffmanTrees FixedTrees = CreateTrees(CreateCodes(HuffmanTables.FixedLiteralLengths), CreateCodes(HuffmanTables.FixedDistanceLengths));

	/// <summary>
	/// Base length and number of extra bits of a length symbol (257-285).
	/// </summary>
	internal static void GetLength(int symbol, out int baseLength, out int extraBits)
	{
		baseLength = LengthBase[symbol - 257];
		extraBits = MatchFinder.LengthExtraBits[symbol - 257];
	}

	/// <summary>
	/// Code entries for the given code lengths, with their canonical codes assigned.
	/// </summary>
	internal static PacketLocation[] CreateCodes(int[] lengths)
	{
		PacketLocation[] codes = new PacketLocation[lengths.Length];
		for (int i = 0; i < lengths.Length; i++)
			codes[i].Length = lengths[i];
		AssignCodes(codes);
		return codes;
	}

	/// <summary>
	/// Assigns the canonical codes of RFC 1951 to entries whose lengths are set.
	/// </summary>
	internal static void AssignCodes(PacketLocation[] codes)
	{
		int maxLength = 0;
		for (int i = 0; i < codes.Length; i++)
		{
			if (codes[i].Length > maxLength)
				maxLength = codes[i].Length;
		}
		int[] lengthCounts = new int[maxLength + 1];
		for (int i = 0; i < codes.Length; i++)
			lengthCounts[codes[i].Length]++;
		lengthCounts[0] = 0;

		int[] nextCode = new int[maxLength + 1];
		int code = 0;
		for (int bits = 1; bits <= maxLength; bits++)
		{
			code = (code + lengthCounts[bits - 1]) << 1;
			nextCode[bits] = code;
		}
		for (int i = 0; i < codes.Length; i++)
		{
			if (codes[i].Length != 0)
				codes[i].Offset = nextCode[codes[i].Length]++;
		}
	}

	internal static HuffmanTrees CreateTrees(PacketLocation[] literalCodes, PacketLocation[] distanceCodes)
	{
		HuffmanTrees trees = new HuffmanTrees();
		trees.Literals = BuildTree(literalCodes);
		trees.Distances = BuildTree(distanceCodes);
		return trees;
	}

	/// <summary>
	/// Binary tree of the codes: a 0 bit follows Zero, a 1 bit follows One, and each code ends in a
	/// leaf holding its symbol.
	/// </summary>
	internal static HuffmanNode BuildTree(PacketLocation[] codes)
	{
		HuffmanNode root = new HuffmanNode();
		for (int symbol = 0; symbol < codes.Length; symbol++)
		{
			int length = codes[symbol].Length;
			if (length == 0)
				continue;
			HuffmanNode node = root;
			for (int bit = length - 1; bit >= 0; bit--)
			{
				if (((codes[symbol].Offset >> bit) & 1) != 0)
				{
					if (node.One == null)
						node.One = new HuffmanNode();
					node = node.One;
				}
				else
				{
					if (node.Zero == null)
						node.Zero = new HuffmanNode();
					node = node.Zero;
				}
			}
			node.IsLeaf = true;
			node.Symbol = (ushort)symbol;
		}
		return root;
	}
}
