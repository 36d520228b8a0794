using System;

/// <summary>
/// LZ77 stage of the Deflate compressor. Keeps the recent input in a sliding window with hash
/// chains of 3-byte prefixes and turns each chunk of input into literal and match symbols, counting
/// their frequencies for the Huffman stage. A literal takes one symbol slot; a match takes four:
/// length code, length extra bits, distance code and distance extra bits.
/// </summary>
internal sealed class MatchFinder
{
	private const int MinMatch = 3;

	private const int MaxMatch = 258;

	/// <summary>
	/// Extra bits of the length codes 257 to 285 (indexed by code - 257).
	/// </summary>
	internal static readonly int[] LengthExtraBits = new int[] {
		0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2,
		3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };

	/// <summary>
	/// Extra bits of the distance codes 0 to 31 (30 and 31 are used by Deflate64 only).
	/// </summary>
	internal static readonly int[] DistanceExtraBits = new int[] {
		0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6,
		7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14 };

	private static readonly int[] LengthBase = new int[] {
		3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
		35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };

	private static readonly int[] DistanceBase = new int[] {
		1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
		257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
		8193, 12289, 16385, 24577, 32769, 49153 };

	/// <summary>
	/// Search parameters per level 0-9: good length, lazy length, nice length, chain length. Levels
	/// 1 to 3 take the first match found (greedy); higher levels look one byte ahead (lazy).
	/// </summary>
	private static readonly int[,] LevelParameters = new int[,] {
		{ 0, 0, 0, 0 },
		{ 4, 4, 8, 4 },
		{ 4, 5, 16, 8 },
		{ 4, 6, 32, 32 },
		{ 4, 4, 16, 16 },
		{ 8, 16, 32, 32 },
		{ 8, 16, 128, 128 },
		{ 8, 32, 128, 256 },
		{ 32, 128, 258, 1024 },
		{ 32, 258, 258, 4096 } };

	private static readonly byte[] LengthCodes;

	private readonly byte[] window;

	private readonly int windowSize;

	private readonly int windowMask;

	private readonly int[] head;

	private readonly int[] previous;

	private readonly int hashMask;

	private int windowEnd;

	private int level;

	private bool deflate64;

	private int[] symbols;

	private int symbolIndex;

	private int[] literalFrequencies;

	private int[] distanceFrequencies;

	private int extraBits;

	static MatchFinder()
	{
		// Index 0-28 of LengthBase, for every match length 3-258 (258 maps to 284 + 31 here; plain
		// Deflate codes it as 285).
		LengthCodes = new byte[MaxMatch + 1];
		int code = 0;
		for (int length = MinMatch; length <= MaxMatch; length++)
		{
			while (code < 27 && length >= LengthBase[code + 1])
				code++;
			LengthCodes[length] = (byte)code;
		}
	}

	public MatchFinder(bool deflate64, int hashBits, int windowBits, int level)
	{
		this.deflate64 = deflate64;
		this.level = level;
		windowSize = 1 << windowBits;
		windowMask = windowSize - 1;
		window = new byte[windowSize * 2];
		previous = new int[windowSize];
		head = new int[1 << hashBits];
		hashMask = (1 << hashBits) - 1;
		for (int i = 0; i < head.Length; i++)
			head[i] = -1;
	}

	public int Level
	{
		get { return level; }
		set { level = value; }
	}

	public bool Deflate64
	{
		get { return deflate64; }
		set { deflate64 = value; }
	}

	/// <summary>
	/// Appends count bytes of data to the window and writes their symbols to output from index
	/// start. Matches may reach back into earlier data. Returns the number of slots written; the
	/// sum of the extra bits of all matches is added to extraBitCount.
	/// </summary>
	public int FindMatches(byte[] data, int offset, int count, int[] output, int start, int[] literals, int[] distances, ref int extraBitCount)
	{
		symbols = output;
		symbolIndex = start;
		literalFrequencies = literals;
		distanceFrequencies = distances;
		extraBits = 0;

		while (count > 0)
		{
			int chunk = Math.Min(count, windowSize);
			if (windowEnd + chunk > window.Length)
				Slide();
			Buffer.BlockCopy(data, offset, window, windowEnd, chunk);
			int begin = windowEnd;
			windowEnd += chunk;
			if (level <= 3)
				ParseGreedy(begin, windowEnd);
			else
				ParseLazy(begin, windowEnd);
			offset += chunk;
			count -= chunk;
		}

		extraBitCount += extraBits;
		symbols = null;
		literalFrequencies = null;
		distanceFrequencies = null;
		return symbolIndex - start;
	}

	/// <summary>
	/// Drops the older half of the window and moves all stored positions down with it.
	/// </summary>
	private void Slide()
	{
		Buffer.BlockCopy(window, windowSize, window, 0, windowEnd - windowSize);
		windowEnd -= windowSize;
		for (int i = 0; i < head.Length; i++)
			head[i] = head[i] >= windowSize ? head[i] - windowSize : -1;
		for (int i = 0; i < previous.Length; i++)
			previous[i] = previous[i] >= windowSize ? previous[i] - windowSize : -1;
	}

	private int Hash(int position)
	{
		return ((window[position] << 10) ^ (window[position + 1] << 5) ^ window[position + 2]) & hashMask;
	}

	private void Insert(int position)
	{
		int hash = Hash(position);
		previous[position & windowMask] = head[hash];
		head[hash] = position;
	}

	/// <summary>
	/// Longest earlier match of the bytes at position, at most maxLength long and longer than
	/// minLength; returns its length (0 if none) and its distance.
	/// </summary>
	private int FindLongest(int position, int maxLength, int minLength, out int distance)
	{
		distance = 0;
		int chain = LevelParameters[level, 3];
		int nice = LevelParameters[level, 2];
		if (minLength >= LevelParameters[level, 0])
			chain >>= 2;
		if (nice > maxLength)
			nice = maxLength;

		int best = Math.Max(minLength, MinMatch - 1);
		int bestLength = 0;
		if (best >= maxLength)
			return 0;
		int candidate = previous[position & windowMask];
		while (candidate >= 0 && chain-- > 0)
		{
			int gap = position - candidate;
			if (gap <= 0 || gap > windowSize)
				break;

			if (window[candidate + best] == window[position + best] && window[candidate] == window[position])
			{
				int length = 0;
				while (length < maxLength && window[candidate + length] == window[position + length])
					length++;
				if (length > best)
				{
					best = length;
					bestLength = length;
					distance = gap;
					if (length >= nice)
						break;
				}
			}

			int next = previous[candidate & windowMask];
			if (next >= candidate)
				break;
			candidate = next;
		}
		return bestLength;
	}

	private void ParseGreedy(int position, int end)
	{
		while (position < end)
		{
			int distance = 0;
			int length = 0;
			if (end - position >= MinMatch)
			{
				Insert(position);
				length = FindLongest(position, Math.Min(MaxMatch, end - position), 0, out distance);
			}
			if (length >= MinMatch)
			{
				EmitMatch(length, distance);
				int stop = position + length;
				// Short matches get their positions hashed too; long ones are skipped for speed.
				if (length <= LevelParameters[level, 1])
				{
					for (int p = position + 1; p < stop; p++)
					{
						if (end - p >= MinMatch)
							Insert(p);
					}
				}
				position = stop;
				continue;
			}
			EmitLiteral(window[position]);
			position++;
		}
	}

	private void ParseLazy(int position, int end)
	{
		bool pending = false;
		int pendingLength = 0;
		int pendingDistance = 0;
		while (position < end)
		{
			int distance = 0;
			int length = 0;
			if (end - position >= MinMatch)
			{
				Insert(position);
				if (!pending || pendingLength < LevelParameters[level, 1])
					length = FindLongest(position, Math.Min(MaxMatch, end - position), pending ? pendingLength : 0, out distance);
			}

			if (pending && pendingLength >= MinMatch && length <= pendingLength)
			{
				// The match found one byte earlier is at least as long: it is taken.
				EmitMatch(pendingLength, pendingDistance);
				int stop = position - 1 + pendingLength;
				for (int p = position + 1; p < stop; p++)
				{
					if (end - p >= MinMatch)
						Insert(p);
				}
				position = stop;
				pending = false;
				pendingLength = 0;
				continue;
			}

			if (pending)
				EmitLiteral(window[position - 1]);
			pending = true;
			pendingLength = length;
			pendingDistance = distance;
			position++;
		}
		if (pending)
			EmitLiteral(window[position - 1]);
	}

	private void EmitLiteral(byte value)
	{
		symbols[symbolIndex++] = value;
		literalFrequencies[value]++;
	}

	private void EmitMatch(int length, int distance)
	{
		int lengthCode = LengthCodes[length];
		int lengthExtra = length - LengthBase[lengthCode];
		int lengthBits = LengthExtraBits[lengthCode];
		if (length == MaxMatch && !deflate64)
		{
			lengthCode = 28;
			lengthExtra = 0;
			lengthBits = 0;
		}

		int distanceCode;
		if (distance <= 4)
		{
			distanceCode = distance - 1;
		}
		else
		{
			int value = distance - 1;
			int topBit = 31;
			while ((value >> topBit) == 0)
				topBit--;
			distanceCode = 2 * topBit + ((value >> (topBit - 1)) & 1);
		}

		symbols[symbolIndex++] = 257 + lengthCode;
		symbols[symbolIndex++] = lengthExtra;
		symbols[symbolIndex++] = distanceCode;
		symbols[symbolIndex++] = distance - DistanceBase[distanceCode];
		literalFrequencies[257 + lengthCode]++;
		distanceFrequencies[distanceCode]++;
		extraBits += lengthBits + DistanceExtraBits[distanceCode];
	}
}
