/// <summary>
/// Fixed-size circular byte queue: readPosition marks the oldest unread byte and used the amount
/// stored, and the write position is derived from both, so no separate write index exists. Read,
/// Write and ReadByte run under one lock; a write that does not fit is refused whole, while a read
/// returns as many bytes as are stored.
/// </summary>
internal class RingBuffer
{
	private readonly byte[] data;

	private readonly int capacity;

	private int readPosition;

	private int used;

	private readonly object sync = new object();

	public RingBuffer(int size)
	{
		data = new byte[size];
		capacity = size;
	}

	public void Reset()
	{
		readPosition = (used = 0);
	}

	public int Capacity
	{
		get
		{
			return capacity;
		}
	}

	public int FreeSpace
	{
		get
		{
			return capacity - used;
		}
	}

	public int Count
	{
		get
		{
			return used;
		}
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, count);
		if (count == 0)
		{
			return 0;
		}
		lock (sync)
		{
			// Copies in at most two pieces around the end: with capacity 8, readPosition 6 and
			// used 4, a read of 4 takes bytes 6 and 7, then 0 and 1, leaving readPosition at 2.
			int num3 = count = System.Math.Min(count, used);
			while (count > 0)
			{
				int num4 = System.Math.Min(count, capacity - readPosition);
				System.Array.Copy(data, readPosition, buffer, offset, num4);
				offset += num4;
				count -= num4;
				readPosition = (readPosition + num4) % capacity;
				used -= num4;
			}
			return num3;
		}
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		CoreUtilities.ValidateBufferRange(buffer, offset, count);
		if (count == 0)
		{
			return;
		}
		lock (sync)
		{
			if (count > FreeSpace)
			{
				throw new System.InvalidOperationException(StringLookup.GetString(31552));
			}
			int num3 = (readPosition + used) % data.Length;
			while (count > 0)
			{
				int num5 = System.Math.Min(count, capacity - num3);
				System.Array.Copy(buffer, offset, data, num3, num5);
				offset += num5;
				count -= num5;
				num3 = (num3 + num5) % capacity;
				used += num5;
			}
		}
	}

	public int ReadByte()
	{
		lock (sync)
		{
			if (used == 0)
			{
				return -1;
			}
			int num = data[readPosition];
			readPosition = (readPosition + 1) % capacity;
			used--;
			return num;
		}
	}
}
