/*
 * Implements ChaCha20 encryption with a Poly1305 tag over associated data and data, exposed as an
 * ICryptoTransform. Callers set the nonce and, optionally, associated data, then stream data
 * through TransformBlock and finish with TransformFinalBlock. The first data call lazily derives
 * the one-time authenticator key, builds the cipher and hashes the zero-padded associated data.
 * The final step hashes both lengths and caches the tag, which blocks further data until Reset,
 * SetNonce or SetAssociatedData runs.
 */
using System;
using System.Security.Cryptography;

internal abstract class AeadTransformBase : ICryptoTransformEx, ICryptoTransform, IDisposable
{
	public const int TagSize = 16;

	public const int KeySize = 32;

	public const int NonceSize = 12;

	private readonly AeadDirection _direction;

	private readonly byte[] _key;

	private Poly1305Algorithm _authenticator;

	private ChaCha20Transform _cipher;

	private byte[] _associatedData;

	private long _dataLength;

	private byte[] _tag;

	private byte[] _nonce;

	protected AeadTransformBase(byte[] key, AeadDirection direction)
	{
		if (key == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(23397));
		}
		if (key.Length != KeySize)
		{
			throw new ArgumentException(StringLookup.GetString(78415) + KeySize + StringLookup.GetString(78458));
		}
		_direction = direction;
		// The key is kept by reference, not copied, so Dispose zeroes the caller's array.
		_key = key;
	}

	public bool CanReuseTransform => true;

	public bool CanTransformMultipleBlocks => true;

	public int InputBlockSize { get { EnsureInitialized(); return _cipher.InputBlockSize; } }

	public int OutputBlockSize { get { EnsureInitialized(); return _cipher.OutputBlockSize; } }

	public void Dispose()
	{
		Reset();
		Array.Clear(_key, 0, _key.Length);
	}

	public byte[] ReadTag()
	{
		// The first call finishes the authenticator, so it belongs after all data; later calls
		// return the cached tag.
		return _tag ?? (_tag = ComputeTag());
	}

	public void Reset()
	{
		// Dropping the authenticator makes the next data call rebuild the key, authenticator and
		// cipher from the current nonce and associated data.
		_authenticator = null;
		_dataLength = 0L;
		_cipher = null;
		_tag = null;
	}

	public void SetAssociatedData(byte[] associatedData)
	{
		_associatedData = associatedData;
		Reset();
	}

	public void SetNonce(byte[] nonce)
	{
		if (nonce == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(73801));
		}
		if (nonce.Length != NonceSize)
		{
			throw new ArgumentException(StringLookup.GetString(78445) + NonceSize + StringLookup.GetString(79794), StringLookup.GetString(73801));
		}
		_nonce = nonce;
		Reset();
	}

	public void SetNonceParts(byte[] prefix, byte[] suffix)
	{
		if (prefix == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(78351));
		}
		if (suffix == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(78342));
		}
		if (prefix.Length + suffix.Length != NonceSize)
		{
			throw new ArgumentException(StringLookup.GetString(78339) + NonceSize);
		}
		// Example: a 4-byte prefix and an 8-byte suffix fill nonce bytes 0–3 and 4–11.
		byte[] nonce = new byte[NonceSize];
		Array.Copy(prefix, nonce, prefix.Length);
		Array.Copy(suffix, 0, nonce, prefix.Length, suffix.Length);
		SetNonce(nonce);
	}

	public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		return ProcessData(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
	}

	public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
	{
		byte[] array = new byte[inputCount];
		TransformFinalBlock(inputBuffer, inputOffset, inputCount, array, 0);
		return array;
	}

	public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
	{
		int result = ProcessData(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
		// The tag is finished before OnFinalBlock, so the decryptor's ReadTag gets the cached
		// value.
		ComputeTag();
		OnFinalBlock();
		return result;
	}

	protected virtual void OnFinalBlock()
	{
	}

	private int ProcessData(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
	{
		// Once the tag exists the authenticator is finalized, so further data is refused.
		if (_tag != null)
		{
			throw new InvalidOperationException(StringLookup.GetString(78540));
		}
		EnsureInitialized();
		int result;
		switch (_direction)
		{
		case AeadDirection.Encrypt:
			result = _cipher.TransformFinalBlock(input, inputOffset, count, output, outputOffset);
			// Both directions hash the ciphertext. Encryption hashes it after producing it, and
			// decryption hashes it before overwriting it, which keeps in-place buffers correct.
			Authenticate(output, outputOffset, count);
			break;
		case AeadDirection.Decrypt:
			Authenticate(input, inputOffset, count);
			result = _cipher.TransformFinalBlock(input, inputOffset, count, output, outputOffset);
			break;
		default:
			throw new NotSupportedException();
		}
		_dataLength += count;
		return result;
	}

	private void Authenticate(byte[] buffer, int offset, int count)
	{
		// Example: a count of 40 hashes 32 bytes as two blocks, then the last 8 bytes zero-padded
		// to one 16-byte block.
		int blockCount = count / 16;
		if (blockCount > 0)
		{
			_authenticator.HashCore2(buffer, offset, blockCount * 16);
		}
		int remainder = count % 16;
		if (remainder > 0)
		{
			byte[] array = PadToBlock(new Segment<byte>(buffer, offset + blockCount * 16, remainder));
			_authenticator.HashCore2(array, 0, 16);
		}
	}

	protected virtual void EnsureInitialized()
	{
		if (_authenticator != null)
		{
			return;
		}
		// The key is derived from the current nonce, so a new nonce yields a new authenticator
		// key.
		byte[] oneTimeKey = ChaCha20Transform.DeriveOneTimeKey(_key, _nonce);
		_authenticator = new Poly1305Algorithm(oneTimeKey);
		_authenticator.Initialize();
		if (_associatedData != null)
		{
			// Empty associated data pads to zero bytes and adds nothing; 20 bytes pad to 32 and
			// are hashed as two blocks.
			byte[] array = PadToBlock((Segment<byte>)_associatedData);
			for (int j = 0; j < array.Length; j += 16)
			{
				_authenticator.HashCore2(array, j, 16);
			}
		}
		_cipher = new ChaCha20Transform(_key, _nonce, 1);
	}

	private byte[] ComputeTag()
	{
		byte[] array = new byte[16];
		// Example: 5 bytes of associated data and 40 bytes of data give a block holding 5 and then
		// 40 as two little-endian 64-bit values.
		long associatedDataLength = _associatedData?.Length ?? 0;
		ByteArrayUtilities.WriteUInt64LittleEndian(array, 0, (ulong)associatedDataLength);
		ByteArrayUtilities.WriteUInt64LittleEndian(array, 8, (ulong)_dataLength);
		_authenticator.HashCore2(array, 0, 16);
		return _tag = _authenticator.HashFinal2();
	}

	private static byte[] PadToBlock(Segment<byte> data)
	{
		// Partial tails are zero-filled up to the next multiple of 16; exact multiples are
		// returned as they stand.
		switch (data.Count % 16)
		{
		case 0:
			return data.GetArray();
		default:
		{
			byte[] array = new byte[(data.Count / 16 + 1) * 16];
			data.CopyTo((Segment<byte>)array);
			return array;
		}
		}
	}

	protected enum AeadDirection
	{
		Decrypt,
		Encrypt
	}
}
