/*
 * Extends MemoryStream with indexed reads, copying out a range, and removing consumed leading
 * bytes. All of these work directly on the underlying buffer from GetBuffer.
 */
using System;
using System.IO;

internal class ByteBuffer : System.IO.MemoryStream
{
	public ByteBuffer()
	{
	}

	public ByteBuffer(int capacity)
		: base(capacity)
	{
	}

	public byte this[int n]
	{
		get
		{
			return GetBuffer()[n];
		}
	}

	public void DiscardPrefix(int amount)
	{
		if (amount < 0)
		{
			throw new ArgumentException();
		}

		if (amount > Length)
		{
			throw new ArgumentException();
		}

		// Array.Copy handles the overlapping move. For example, Length 10 with amount 4 shifts
		// bytes 4–9 to 0–5 and sets Length to 6.
		int count = (int)Length - amount;
		if (count == 0)
		{
			SetLength(0L);
			return;
		}

		byte[] buffer = GetBuffer();
		Array.Copy(buffer, amount, buffer, 0, count);
		SetLength(count);
	}

	public byte[] GetBytes(int offset, int count)
	{
		if (offset + count > Length)
		{
			throw new ArgumentException();
		}

		byte[] array = GetBuffer();
		byte[] array2 = new byte[count];
		Array.Copy(array, offset, array2, 0, count);
		return array2;
	}

	public void Clear()
	{
		SetLength(0L);
	}
}
