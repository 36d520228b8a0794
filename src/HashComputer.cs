using System;
using System.IO;
using Rebex.Security.Cryptography;

/// <summary>
/// Checksum of file data: the hash algorithm and the hash value. The static members compute it over
/// a stream or an open file, either as one hash or as a hash per block of blockSize bytes laid end to
/// end (the form of the SFTP check-file reply).
/// </summary>
internal class HashComputer
{
	private readonly HashingAlgorithmId algorithm;

	private readonly byte[] value;

	public HashComputer(HashingAlgorithmId algorithm, byte[] value)
	{
		this.algorithm = algorithm;
		this.value = value;
	}

	/// <summary>
	/// Hashes length bytes read from the current position of stream (0 means up to the end). A
	/// blockSize of 0 gives one hash; otherwise one hash per block, the last block possibly shorter.
	/// A null buffer is replaced by a new one.
	/// </summary>
	internal static byte[] pds(Stream stream, HashingAlgorithmId algorithm, byte[] buffer, ulong length, uint blockSize)
	{
		return Compute(stream.Read, algorithm, buffer, length, blockSize);
	}

	/// <summary>
	/// Same as pds, over the file from offset.
	/// </summary>
	internal static byte[] ComputeHash(IFileStream file, HashingAlgorithmId algorithm, long offset, ulong length, uint blockSize)
	{
		file.Seek(Origin.Begin, offset);
		return Compute(file.Read, algorithm, null, length, blockSize);
	}

	private static byte[] Compute(Func<byte[], int, int, int> read, HashingAlgorithmId algorithm, byte[] buffer, ulong length, uint blockSize)
	{
		if (buffer == null)
			buffer = new byte[65536];

		bool toEnd = length == 0;
		MemoryStream result = new MemoryStream();
		using (HashComputer2 computer = new HashComputer2(algorithm, true))
		using (IHashAlgorithm hash = computer.CreateHashTransform())
		{
			ulong blockFilled = 0;
			while (toEnd || length > 0)
			{
				ulong wanted = (ulong)buffer.Length;
				if (!toEnd && length < wanted)
					wanted = length;
				if (blockSize > 0 && blockSize - blockFilled < wanted)
					wanted = blockSize - blockFilled;

				int count = read(buffer, 0, (int)wanted);
				if (count <= 0)
					break;

				hash.HashCore2(buffer, 0, count);
				if (!toEnd)
					length -= (ulong)count;
				blockFilled += (ulong)count;

				if (blockSize > 0 && blockFilled == blockSize)
				{
					byte[] blockHash = hash.HashFinal2();
					result.Write(blockHash, 0, blockHash.Length);
					hash.Reset();
					blockFilled = 0;
				}
			}

			// One hash is always produced for the whole range; per block only when data is left.
			if (blockSize == 0 || blockFilled > 0)
			{
				byte[] lastHash = hash.HashFinal2();
				result.Write(lastHash, 0, lastHash.Length);
			}
		}
		return result.ToArray();
	}
}
