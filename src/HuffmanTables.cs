using System;
using System.Collections.Generic;

using Rebex.IO.Compression;

/// <summary>
/// Huffman codes of Deflate (RFC 1951). An instance is a decoding table built from code lengths:
/// the low 9 bits of the bit buffer index the primary table, and codes longer than 9 bits continue
/// in a sub-table indexed by the following 6 bits. The static members hold the fixed codes and
/// build the codes and the dynamic block header for the compressor.
/// </summary>
internal sealed class HuffmanTables
{
	private const int PrimaryBits = 9;

	private const int MaxCodeBits = 15;

	/// <summary>
	/// Order in which the code length code lengths are sent in a dynamic block header.
	/// </summary>
	internal static readonly int[] CodeLengthOrder = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

	/// <summary>
	/// Fixed literal/length code lengths: 8 bits for 0-143, 9 for 144-255, 7 for 256-279 and 8 for
	/// 280-287.
	/// </summary>
	internal static readonly int[] FixedLiteralLengths;

	/// <summary>
	/// Fixed literal/length codes, bit-reversed so they can be written least significant bit first.
	/// </summary>
	internal static readonly int[] FixedLiteralCodes;

	/// <summary>
	/// Fixed distance code lengths: 5 bits for all 32 codes (30 and 31 are used by Deflate64 only).
	/// </summary>
	internal static readonly int[] FixedDistanceLengths;

	internal static readonly int[] FixedDistanceCodes;

	internal static readonly HuffmanTables FixedLiterals;

	internal static readonly HuffmanTables FixedDistances;

	/// <summary>
	/// Mask of the primary table index.
	/// </summary>
	internal readonly int Mask;

	/// <summary>
	/// Code length per primary index; 0 when the code continues in a sub-table (or is not valid).
	/// </summary>
	internal readonly int[] Lengths;

	internal readonly int[] Symbols;

	/// <summary>
	/// Shift of the bit buffer that gives the sub-table index.
	/// </summary>
	internal readonly int SubShift;

	internal readonly int SubMask;

	/// <summary>
	/// Sub-tables per primary index (null where there is none). The lengths are whole code lengths,
	/// primary bits included.
	/// </summary>
	internal readonly int[][] SubLengths;

	internal readonly int[][] SubSymbols;

	static HuffmanTables()
	{
		FixedLiteralLengths = new int[288];
		for (int i = 0; i < 288; i++)
		{
			if (i < 144)
				FixedLiteralLengths[i] = 8;
			else if (i < 256)
				FixedLiteralLengths[i] = 9;
			else if (i < 280)
				FixedLiteralLengths[i] = 7;
			else
				FixedLiteralLengths[i] = 8;
		}
		FixedDistanceLengths = new int[32];
		for (int i = 0; i < 32; i++)
			FixedDistanceLengths[i] = 5;

		FixedLiteralCodes = new int[288];
		AssignCodes(FixedLiteralLengths, FixedLiteralCodes, 288);
		FixedDistanceCodes = new int[32];
		AssignCodes(FixedDistanceLengths, FixedDistanceCodes, 32);

		FixedLiterals = new HuffmanTables(FixedLiteralLengths, 0, 288);
		FixedDistances = new HuffmanTables(FixedDistanceLengths, 0, 32);
	}

	public HuffmanTables(int[] lengths, int count) : this(lengths, 0, count)
	{
	}

	/// <summary>
	/// Builds the decoding table of the count code lengths starting at offset.
	/// </summary>
	public HuffmanTables(int[] lengths, int offset, int count)
	{
		int[] codes = new int[count];
		int[] slice = new int[count];
		Array.Copy(lengths, offset, slice, 0, count);
		if (!AssignCodes(slice, codes, count))
			throw new InvalidCompressedDataException(null);

		Mask = (1 << PrimaryBits) - 1;
		SubShift = PrimaryBits;
		SubMask = (1 << (MaxCodeBits - PrimaryBits)) - 1;
		Lengths = new int[1 << PrimaryBits];
		Symbols = new int[1 << PrimaryBits];

		for (int symbol = 0; symbol < count; symbol++)
		{
			int length = slice[symbol];
			if (length == 0)
				continue;

			int code = codes[symbol];
			if (length <= PrimaryBits)
			{
				// Every index whose low bits equal the code decodes to this symbol.
				for (int index = code; index <= Mask; index += 1 << length)
				{
					Lengths[index] = length;
					Symbols[index] = symbol;
				}
				continue;
			}

			if (SubLengths == null)
			{
				SubLengths = new int[1 << PrimaryBits][];
				SubSymbols = new int[1 << PrimaryBits][];
			}
			int primary = code & Mask;
			if (SubLengths[primary] == null)
			{
				SubLengths[primary] = new int[SubMask + 1];
				SubSymbols[primary] = new int[SubMask + 1];
			}
			for (int index = code >> PrimaryBits; index <= SubMask; index += 1 << (length - PrimaryBits))
			{
				SubLengths[primary][index] = length;
				SubSymbols[primary][index] = symbol;
			}
		}
	}

	/// <summary>
	/// Decodes one symbol from the low bitCount bits of bitBuffer and removes its code from them.
	/// Returns -1 and leaves both unchanged when the bits do not yet hold a whole code.
	/// </summary>
	public int Decode(ref int bitBuffer, ref int bitCount)
	{
		int index = bitBuffer & Mask;
		int length = Lengths[index];
		int symbol;
		if (length > 0)
		{
			symbol = Symbols[index];
		}
		else
		{
			int[] subLengths = SubLengths != null ? SubLengths[index] : null;
			int subIndex = (bitBuffer >> SubShift) & SubMask;
			length = subLengths != null ? subLengths[subIndex] : 0;
			if (length == 0)
			{
				// With fewer bits than the longest code the missing bits may still complete a valid
				// code.
				if (bitCount < MaxCodeBits)
					return -1;
				throw new InvalidCompressedDataException(StringUtilities.Format(StringLookup.GetString(35605), new object[] { bitBuffer & 32767 }));
			}
			symbol = SubSymbols[index][subIndex];
		}

		if (length > bitCount)
			return -1;

		bitBuffer >>= length;
		bitCount -= length;
		return symbol;
	}

	/// <summary>
	/// Assigns the canonical codes of the given lengths, bit-reversed for least significant bit
	/// first output. Returns false when the lengths oversubscribe the code space.
	/// </summary>
	private static bool AssignCodes(int[] lengths, int[] codes, int count)
	{
		int[] lengthCounts = new int[MaxCodeBits + 1];
		for (int i = 0; i < count; i++)
			lengthCounts[lengths[i]]++;
		lengthCounts[0] = 0;

		int left = 1;
		for (int bits = 1; bits <= MaxCodeBits; bits++)
		{
			left <<= 1;
			left -= lengthCounts[bits];
			if (left < 0)
				return false;
		}

		int[] nextCode = new int[MaxCodeBits + 2];
		int code = 0;
		for (int bits = 1; bits <= MaxCodeBits; bits++)
		{
			code = (code + lengthCounts[bits - 1]) << 1;
			nextCode[bits] = code;
		}

		for (int i = 0; i < count; i++)
		{
			int length = lengths[i];
			if (length == 0)
			{
				codes[i] = 0;
				continue;
			}
			codes[i] = Reverse(nextCode[length]++, length);
		}
		return true;
	}

	private static int Reverse(int code, int length)
	{
		int result = 0;
		for (int i = 0; i < length; i++)
		{
			result = (result << 1) | (code & 1);
			code >>= 1;
		}
		return result;
	}

	/// <summary>
	/// Builds a Huffman code of at most maxBits bits per symbol for the frequencies, writing the
	/// lengths and the bit-reversed codes. At least two symbols get a code, so the code is always
	/// complete. Returns the number of symbols up to the last one with a code.
	/// </summary>
	internal static int BuildCodes(int[] frequencies, int[] lengths, int[] codes, int maxBits)
	{
		int count = frequencies.Length;
		int[] weights = new int[count];
		int used = 0;
		for (int i = 0; i < count; i++)
		{
			weights[i] = frequencies[i];
			if (weights[i] > 0)
				used++;
		}
		// Unused symbols become codes of weight 1 until there are two.
		for (int i = 0; i < count && used < 2; i++)
		{
			if (weights[i] == 0)
			{
				weights[i] = 1;
				used++;
			}
		}

		while (!BuildLengths(weights, lengths, maxBits))
		{
			// Flattening the weights shortens the longest codes; repeated until they fit.
			for (int i = 0; i < count; i++)
			{
				if (weights[i] > 0)
					weights[i] = (weights[i] >> 1) | 1;
			}
		}

		AssignCodes(lengths, codes, count);

		int last = 0;
		for (int i = 0; i < count; i++)
		{
			if (lengths[i] > 0)
				last = i + 1;
		}
		return last;
	}

	/// <summary>
	/// Plain Huffman construction; returns false when a code would be longer than maxBits.
	/// </summary>
	private static bool BuildLengths(int[] weights, int[] lengths, int maxBits)
	{
		int count = weights.Length;
		// Nodes 0..count-1 are the symbols, later ones the merged nodes.
		long[] nodeWeights = new long[count * 2];
		int[] parents = new int[count * 2];
		SortedSet<long> queue = new SortedSet<long>();
		for (int i = 0; i < count; i++)
		{
			lengths[i] = 0;
			if (weights[i] > 0)
			{
				nodeWeights[i] = weights[i];
				// The weight goes in the high bits and the node number in the low 20 bits, so equal
				// weights stay distinct and order by node number.
				queue.Add(((long)weights[i] << 20) | (long)i);
			}
		}

		int next = count;
		while (queue.Count > 1)
		{
			long first = queue.Min;
			queue.Remove(first);
			long second = queue.Min;
			queue.Remove(second);
			int a = (int)(first & 0xFFFFF);
			int b = (int)(second & 0xFFFFF);
			nodeWeights[next] = nodeWeights[a] + nodeWeights[b];
			parents[a] = next;
			parents[b] = next;
			queue.Add((nodeWeights[next] << 20) | (long)next);
			next++;
		}

		int root = next - 1;
		int[] depths = new int[count * 2];
		for (int node = root - 1; node >= 0; node--)
		{
			if (node < count && weights[node] == 0)
				continue;
			depths[node] = depths[parents[node]] + 1;
		}

		bool fits = true;
		for (int i = 0; i < count; i++)
		{
			if (weights[i] == 0)
				continue;
			lengths[i] = depths[i];
			if (depths[i] > maxBits)
				fits = false;
		}
		return fits;
	}

	/// <summary>
	/// Writes the header of a dynamic block (HLIT, HDIST, HCLEN, the code length code and the
	/// run-length coded literal and distance code lengths) into header, least significant bit first.
	/// bytes receives the number of whole bytes and bits the number of bits in the last partial one.
	/// </summary>
	internal static void BuildTreeHeader(byte[] header, out int bytes, out int bits, int[] literalLengths, int literalCount, int[] distanceLengths, int distanceCount)
	{
		int total = literalCount + distanceCount;
		int[] all = new int[total];
		Array.Copy(literalLengths, 0, all, 0, literalCount);
		Array.Copy(distanceLengths, 0, all, literalCount, distanceCount);

		// Run-length coding: each entry is a symbol 0-18 and the value of its extra bits.
		int[] runSymbols = new int[total];
		int[] runExtras = new int[total];
		int runCount = 0;
		int[] frequencies = new int[19];
		int position = 0;
		while (position < total)
		{
			int length = all[position];
			int run = 1;
			while (position + run < total && all[position + run] == length)
				run++;

			if (length == 0 && run >= 3)
			{
				if (run > 138)
					run = 138;
				if (run >= 11)
				{
					runSymbols[runCount] = 18;
					runExtras[runCount] = run - 11;
				}
				else
				{
					runSymbols[runCount] = 17;
					runExtras[runCount] = run - 3;
				}
				frequencies[runSymbols[runCount]]++;
				runCount++;
				position += run;
				continue;
			}

			// The length itself first; repeats of it follow as code 16.
			runSymbols[runCount] = length;
			runExtras[runCount] = 0;
			frequencies[length]++;
			runCount++;
			position++;
			run--;
			while (run >= 3)
			{
				int repeat = run > 6 ? 6 : run;
				runSymbols[runCount] = 16;
				runExtras[runCount] = repeat - 3;
				frequencies[16]++;
				runCount++;
				position += repeat;
				run -= repeat;
			}
			while (run > 0)
			{
				runSymbols[runCount] = length;
				runExtras[runCount] = 0;
				frequencies[length]++;
				runCount++;
				position++;
				run--;
			}
		}

		int[] codeLengths = new int[19];
		int[] codes = new int[19];
		BuildCodes(frequencies, codeLengths, codes, 7);

		int codeLengthCount = 19;
		while (codeLengthCount > 4 && codeLengths[CodeLengthOrder[codeLengthCount - 1]] == 0)
			codeLengthCount--;

		int byteIndex = 0;
		int accumulator = 0;
		int accumulated = 0;
		WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, literalCount - 257, 5);
		WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, distanceCount - 1, 5);
		WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, codeLengthCount - 4, 4);
		for (int i = 0; i < codeLengthCount; i++)
			WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, codeLengths[CodeLengthOrder[i]], 3);

		for (int i = 0; i < runCount; i++)
		{
			int symbol = runSymbols[i];
			WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, codes[symbol], codeLengths[symbol]);
			if (symbol == 16)
				WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, runExtras[i], 2);
			else if (symbol == 17)
				WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, runExtras[i], 3);
			else if (symbol == 18)
				WriteHeaderBits(header, ref byteIndex, ref accumulator, ref accumulated, runExtras[i], 7);
		}

		bytes = byteIndex;
		bits = accumulated;
		if (accumulated > 0)
			header[byteIndex] = (byte)accumulator;
	}

	private static void WriteHeaderBits(byte[] header, ref int byteIndex, ref int accumulator, ref int accumulated, int value, int count)
	{
		accumulator |= value << accumulated;
		accumulated += count;
		while (accumulated >= 8)
		{
			header[byteIndex++] = (byte)accumulator;
			accumulator >>= 8;
			accumulated -= 8;
		}
	}
}
