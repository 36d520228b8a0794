/*
 * Produces a 24-byte value from a password, a salt and a cost: a Blowfish schedule built from
 * those three encrypts a copy of a fixed 24-byte text 64 times over.
 */
using System;

internal class StreamCipher
{
	private static readonly byte[] magicText = new byte[24]
	{
		79, 114, 112, 104, 101, 97, 110, 66, 101, 104,
		111, 108, 100, 101, 114, 83, 99, 114, 121, 68,
		111, 117, 98, 116
	};

	public int RoundCount => 184;

	public byte[] Encrypt(byte[] password, byte[] salt, int cost)
	{
		return EncryptCore(password, salt, cost, magicText);
	}

	internal byte[] EncryptCore(byte[] password, byte[] salt, int cost, byte[] text)
	{
		byte[] array = new byte[text.Length];
		byte[] data = array;
		int length = text.Length;
		// The method works on a copy, so the static text stays the same across calls.
		Array.Copy(text, data, length);
		BlowfishCipher blowfish = BlowfishCipher.CreateExpensiveKeySchedule(password, salt, cost);
		for (int i = 0; i < 64; i++)
		{
			for (int j = 0; j < data.Length; j += 8)
			{
				blowfish.EncryptBlock(data, j, data, j);
			}
		}
		return data;
	}
}
