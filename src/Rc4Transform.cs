/*
 * Runs the RC4 stream cipher as an ICryptoTransform that works byte by byte. The constructor
 * copies the key and runs key scheduling. TransformBlock advances the shared i, j and 256-byte
 * permutation, so consecutive calls continue one keystream. TransformFinalBlock transforms its
 * input and then re-runs key scheduling, so the next message starts the keystream again.
 */
using System;
using System.Security.Cryptography;

internal class Rc4Transform : ICryptoTransform, IDisposable
{
	private byte[] _state;

	private int _i;

	private int _j;

	private byte[] _key;

	public bool CanReuseTransform => true;

	public bool CanTransformMultipleBlocks => true;

	public int InputBlockSize => 1;

	public int OutputBlockSize => 1;

	public Rc4Transform(byte[] key)
	{
		// The clone keeps later edits to the caller's key out of rescheduling.
		_key = (byte[])key.Clone();
		_state = new byte[256];
		InitializeState();
	}

	private void InitializeState()
	{
		_i = 0;
		_j = 0;
		// Starts from the identity permutation, then swaps each entry with one picked by the
		// running sum of key byte, entry and previous index, repeating the key cyclically; an
		// empty key throws in the modulo.
		for (int i = 0; i < 256; i++)
		{
			_state[i] = (byte)i;
		}
		int num = 0;
		for (int j = 0; j < 256; j++)
		{
			num = (_key[j % _key.Length] + _state[j] + num) & 0xFF;
			byte b = _state[j];
			_state[j] = _state[num];
			_state[num] = b;
		}
	}

	public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
	{
		if (input == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(29800));
		}
		if (output == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(9072));
		}
		if (inputOffset < 0)
		{
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(88196), inputOffset, StringLookup.GetString(78499));
		}
		if (inputOffset > input.Length)
		{
			throw new ArgumentException(StringLookup.GetString(78499));
		}
		if (count < 0 || inputOffset + count > input.Length)
		{
			throw new ArgumentException(StringLookup.GetString(78707), StringLookup.GetString(35954));
		}
		if (outputOffset < 0)
		{
			throw new CryptographicException(StringLookup.GetString(78602));
		}
		if (outputOffset > output.Length)
		{
			throw new CryptographicException(StringLookup.GetString(78602));
		}
		if (outputOffset + count > output.Length)
		{
			throw new CryptographicException(StringLookup.GetString(78809));
		}
		for (int i = 0; i < count; i++)
		{
			// Each byte steps i, adds S[i] to j, swaps the two entries and XORs the input with
			// S[S[i]+S[j]], so the same call both encrypts and decrypts.
			_i = (_i + 1) & 0xFF;
			_j = (_state[_i] + _j) & 0xFF;
			byte b = _state[_i];
			_state[_i] = _state[_j];
			_state[_j] = b;
			int num = (_state[_i] + _state[_j]) & 0xFF;
			output[outputOffset + i] = (byte)(input[inputOffset + i] ^ _state[num]);
		}
		// Output length always equals input length.
		return count;
	}

	public byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
	{
		if (input == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(29800));
		}
		if (inputOffset < 0)
		{
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(88196), inputOffset, StringLookup.GetString(78499));
		}
		if (inputOffset > input.Length)
		{
			throw new ArgumentException(StringLookup.GetString(78499));
		}
		if (count < 0 || inputOffset + count > input.Length)
		{
			throw new ArgumentException(StringLookup.GetString(78707), StringLookup.GetString(35954));
		}
		byte[] array = new byte[count];
		TransformBlock(input, inputOffset, count, array, 0);
		InitializeState();
		return array;
	}

	public void Dispose()
	{
	}
}
