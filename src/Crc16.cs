/// <summary>
/// Computes a 16-bit CRC, most significant bit first, starting from zero, with a 256-entry table
/// built once from 4129 by a shift-and-xor loop. For each byte, the high byte of the state xored
/// with the input indexes the table, and the result is xored into the state shifted left by 8.
/// </summary>
class Crc16
{
	private static ushort[] table;
	private ushort crc;
	
	static Crc16()
	{
		ushort[] second = new ushort[256];

		for (int index1 = 0; index1 < 256; ++index1)
		{
			int num1 = index1 << 8;
			int num2 = 0;
			for (int index2 = 0; index2 < 8; ++index2)
			{
				if (((num2 ^ num1) & 32768) != 0)
				{
					num2 <<= 1;
					num1 <<= 1;
					num2 ^= 4129;
				}
				else
				{
					num2 <<= 1;
					num1 <<= 1;
				}
			}
			second[index1] = (ushort)num2;
		}

		Crc16.table = second;
	}

	public Crc16()
	{
		Reset();
	}

	public ushort Crc
	{
		get
		{
			return crc;
		}
		set
		{
			crc = value;
		}
	}

	public void Reset()
	{
		crc = (ushort)0;
	}

	public void Update(byte value)
	{
		crc = (ushort)(crc << 8 ^ Crc16.table[crc >> 8 ^ value]);
	}

	public void UpdateRange(byte[] data, int offset, int count)
	{
		for (int index = 0; index < count; ++index)
			crc = (ushort)(crc << 8 ^ Crc16.table[crc >> 8 ^ data[offset++]]);
	}
}
