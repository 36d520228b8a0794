/*
 * Reads a non-empty byte array as big-endian 32-bit words that wrap around its end. With data
 * {1,2,3}, index 1 reads bytes 2,3,1,2 and gives 0x02030102.
 */
using System;

struct RepeatingWords
{
	private readonly byte[] data;

	public uint this[int index]
	{
		get
		{
			int num1 = index * 4;
			int length = this.data.Length;
			int num2 = num1;

			return (uint)this.data[num2 % length] << 24 | (uint)this.data[(num2 + 1) % length] << 16 | (uint)this.data[(num2 + 2) % length] << 8 | (uint)this.data[(num2 + 3) % length];
		}
	}

	public RepeatingWords(byte[] data)
	{
		if (data == null)
			throw new ArgumentNullException(StringLookup.GetString(67024));
		
		if (data.Length == 0)
			throw new ArgumentException(StringLookup.GetString(127181));
		
		this.data = data;
	}
}
