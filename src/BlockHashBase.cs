/// <summary>
/// Base for block-buffered digests: input is split into BlockSize chunks, partial data waits in
/// buffer, and HashFinal2 pads and appends a big-endian bit count.
/// </summary>
internal abstract class BlockHashBase : IHashAlgorithm, System.IDisposable
{
	/// <summary>
	/// Holds input that has not yet filled a whole block. bufferLength stays below BlockSize
	/// between calls because a full buffer is processed at once.
	/// </summary>
	private byte[] buffer;

	private int bufferLength;

	/// <summary>
	/// Together with bitCountLow this forms a 128-bit count of message bits, and only a 16-byte
	/// length field writes the high half.
	/// </summary>
	private ulong bitCountHigh;

	private ulong bitCountLow;

	public abstract int HashSize
	{
		get;
	}

	protected abstract int BlockSize
	{
		get;
	}

	protected abstract int LengthFieldSize
	{
		get;
	}

	protected abstract void ProcessBlock(byte[] data, int offset);

	protected abstract byte[] ProduceHash();

	protected BlockHashBase()
	{
		buffer = new byte[BlockSize];
	}

	public static BlockHashBase Create(Rebex.Security.Cryptography.HashingAlgorithmId algorithm)
	{
		switch (algorithm)
		{
		case Rebex.Security.Cryptography.HashingAlgorithmId.SHA224:
			return new Sha256Hash(false);
		case Rebex.Security.Cryptography.HashingAlgorithmId.SHA256:
			return new Sha256Hash(true);
		case Rebex.Security.Cryptography.HashingAlgorithmId.SHA384:
			return new Sha512Hash(false);
		case Rebex.Security.Cryptography.HashingAlgorithmId.SHA512:
			return new Sha512Hash(true);
		default:
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83899));
		}
	}

	public void HashCore2(byte[] data, int offset, int count)
	{
		// Counts bits, not bytes, so 100 bytes add 800.
		ulong bits = (ulong)((long)count << 3);
		bitCountLow += bits;
		// An unsigned sum smaller than the added amount means bitCountLow wrapped. The carry goes
		// to bitCountHigh, or the call throws when the length field cannot hold it.
		if (bitCountLow < bits)
		{
			if (LengthFieldSize == 8 || bitCountHigh == ulong.MaxValue)
			{
				throw new System.InvalidOperationException(StringLookup.GetString(78858));
			}
			bitCountHigh++;
		}
		// Completes a partly filled buffer first, so block boundaries follow the whole stream and
		// not each call's offset.
		if (bufferLength > 0 && bufferLength + count >= BlockSize)
		{
			int num = BlockSize - bufferLength;
			System.Buffer.BlockCopy(data, offset, buffer, bufferLength, num);
			offset += num;
			count -= num;
			ProcessBlock(buffer, 0);
			bufferLength = 0;
		}
		while (count > 0)
		{
			if (count >= BlockSize)
			{
				ProcessBlock(data, offset);
				offset += BlockSize;
				count -= BlockSize;
			}
			else
			{
				System.Buffer.BlockCopy(data, offset, buffer, bufferLength, count);
				bufferLength += count;
				count = 0;
			}
		}
	}

	public byte[] HashFinal2()
	{
		// Appends byte 128 as the padding marker; there is room because bufferLength is below
		// BlockSize.
		buffer[bufferLength++] = 128;
		// When no room is left for the length field, this block is zeroed and processed and the
		// length goes into a fresh block. For 64-byte blocks with an 8-byte field, 55 buffered
		// bytes fit in one block and 56 need two.
		if (bufferLength > BlockSize - LengthFieldSize)
		{
			System.Array.Clear(buffer, bufferLength, BlockSize - bufferLength);
			ProcessBlock(buffer, 0);
			bufferLength = 0;
		}
		System.Array.Clear(buffer, bufferLength, BlockSize - LengthFieldSize - bufferLength);
		if (LengthFieldSize == 16)
		{
			if (bitCountHigh != 0)
			{
				WriteUInt64BigEndian(buffer, BlockSize - 16, bitCountHigh);
			}
			else
			{
				// The clear above stops before the top eight bytes of a 16-byte field, so those
				// bytes are zeroed here when the high count is zero.
				System.Array.Clear(buffer, BlockSize - 16, 8);
			}
		}
		WriteUInt64BigEndian(buffer, BlockSize - 8, bitCountLow);
		ProcessBlock(buffer, 0);
		// Nothing is reset here, so Reset must run before the instance hashes another message.
		return ProduceHash();
	}

	internal void WriteUInt32BigEndian(byte[] data, int offset, uint value)
	{
		data[offset++] = (byte)(value >> 24);
		data[offset++] = (byte)(value >> 16);
		data[offset++] = (byte)(value >> 8);
		data[offset] = (byte)value;
	}

	internal void WriteUInt64BigEndian(byte[] data, int offset, ulong value)
	{
		data[offset++] = (byte)(value >> 56);
		data[offset++] = (byte)(value >> 48);
		data[offset++] = (byte)(value >> 40);
		data[offset++] = (byte)(value >> 32);
		data[offset++] = (byte)(value >> 24);
		data[offset++] = (byte)(value >> 16);
		data[offset++] = (byte)(value >> 8);
		data[offset] = (byte)value;
	}

	public virtual void Reset()
	{
		bufferLength = 0;
		bitCountHigh = 0uL;
		bitCountLow = 0uL;
		System.Array.Clear(buffer, 0, buffer.Length);
	}

	public void Dispose()
	{
		Reset();
	}
}
