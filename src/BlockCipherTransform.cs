using System;
using System.Security.Cryptography;

#pragma warning disable 1591

/// <summary>
/// Implements symmetric encryption and decryption using a block cipher.
/// </summary>
class BlockCipherTransform : ICryptoTransform
{
	/// <summary>
	/// Only PKCS7 makes the decryptor hold back a block (endBlock is allocated only then), so only
	/// PKCS7 is stripped on the final block. Zeros padding is added on encrypt but never removed.
	/// </summary>
	private readonly PaddingMode paddingMode;
	private readonly CipherMode cipherMode;
	private readonly ICipherState cipher;
	private readonly int blockSize;
	private readonly bool encrypt;
	/// <summary>
	/// Scratch buffer for CBC. During decryption it receives each ciphertext block before that
	/// block is decrypted in place.
	/// </summary>
	private byte[] scratchBlock;
	/// <summary>
	/// Chaining value for CBC. It starts as a copy of the IV and then always holds the previous
	/// ciphertext block. When encrypting, it is also the buffer the XOR happens in.
	/// </summary>
	private byte[] chainBlock;
	/// <summary>
	/// Copy of the IV given at construction, used to restart the chain after the final block.
	/// </summary>
	private readonly byte[] initialIV;
	/// <summary>
	/// When decrypting with PKCS7, this holds the most recent ciphertext block. That block is kept
	/// back so TransformFinalBlock can strip its padding.
	/// </summary>
	private byte[] endBlock;
	private byte[] endBlock2;
	/// <summary>
	/// Set once a block has been held back in endBlock. The output is then one block behind the
	/// input.
	/// </summary>
	private bool beforeEnd;
	/// <summary>
	/// Gets a value indicating whether the current transform can be reused.
	/// </summary>
	/// <value>true, always</value>
	public bool CanReuseTransform { get { return true; } }
	/// <summary>
	/// Gets a value indicating whether multiple blocks can be transformed.
	/// </summary>
	/// <value>true, always</value>
	public bool CanTransformMultipleBlocks { get { return true; } }
	/// <summary>
	/// Gets the input block size.
	/// </summary>
	/// <value>The input block size.</value>
	public int InputBlockSize { get { return blockSize; } }
	/// <summary>
	/// Gets the output block size.
	/// </summary>
	/// <value>The output block size.</value>
	public int OutputBlockSize { get { return blockSize; } }

	/// <summary>
	/// Creates a new transform, which performs symmetric encryption or decryption.
	/// </summary>
	/// <param name="cipher">Cipher to be used for en/decryption.</param>
	/// <param name="rgbIV">Initial vector (IV), which is required for CBC mode. 
	/// The length must be equal to the cipher's block size.</param>
	/// <param name="mode">Cipher block mode used for encryption and decryption of messages.</param>
	/// <param name="padding">Padding mode to be used for en/decryption.</param>
	/// <param name="encrypt">Should we encrypt?</param>
	public BlockCipherTransform(ICipherState cipher, byte[] rgbIV, CipherMode mode, PaddingMode padding, bool encrypt)
	{
		this.cipher = cipher;
		this.blockSize = cipher.BlockSize;
		if (rgbIV != null)
		{
			this.scratchBlock = new byte[blockSize];
			// The IV is cloned because chainBlock is overwritten as chaining proceeds, and the caller's
			// array must stay unchanged.
			this.chainBlock = (byte[])rgbIV.Clone();
			this.initialIV = (byte[])rgbIV.Clone();
		}
		this.cipherMode = mode;
		this.paddingMode = padding;
		this.encrypt = encrypt;
		if (padding == PaddingMode.PKCS7)
		{
			this.endBlock = new byte[blockSize];
			this.endBlock2 = new byte[blockSize];
		}
	}

	/// <summary>
	/// Transforms the specified region of the input byte array and copies the resulting en/decryption 
	/// to the specified region of the output byte array.
	/// </summary>
	/// <param name="input">The input to transform.</param>
	/// <param name="inputOffset">The offset into the input byte array from which to begin using data.</param>
	/// <param name="count">The number of bytes in the input byte array to use as data.</param>
	/// <param name="output">The output to which to write the transform.</param>
	/// <param name="outputOffset">The offset into the output byte array from which to begin writing data.</param>
	/// <exception cref="ArgumentNullException">The method was called with null parameters.</exception>
	/// <exception cref="ArgumentException">One of the parameters refer to illegal memory segment or offset.</exception>
	/// <exception cref="CryptographicException">The input data is illegal.</exception>
	/// <returns>The number of bytes written.</returns>
	public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
	{
		if (input == null)
			throw new ArgumentNullException(StringLookup.GetString(29800));
		if (output == null)
			throw new ArgumentNullException(StringLookup.GetString(9072));

		// argument checking
		// input buffer
		if (inputOffset > input.Length)
			throw new ArgumentException(StringLookup.GetString(78499));
		if (inputOffset < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(88196), inputOffset, StringLookup.GetString(78499));
		if ((count < 0) || (inputOffset + count > input.Length))
			throw new ArgumentException(StringLookup.GetString(78707), StringLookup.GetString(35954));

		// output buffer
		if (outputOffset < 0)
			throw new CryptographicException(StringLookup.GetString(78602));
		if (outputOffset > output.Length)
			throw new CryptographicException(StringLookup.GetString(78602));
		if (outputOffset + count > output.Length)
			throw new CryptographicException(StringLookup.GetString(78809));

		// run length check
		if (((count % blockSize) != 0) || (count <= 0))
			throw new CryptographicException(StringLookup.GetString(78846));

		// copy input to output as they are processed only in output buffer
		// if buffers differ
		if (input != output)
			Array.Copy(input, inputOffset, output, outputOffset, count);

		// are we doing any padding?
		if (!encrypt && (endBlock != null))
		{
			// A block is already held. It is emitted first, followed by all but the last input
			// block, and the last input block becomes the new held block. The returned count stays
			// equal to the input count.
			if (beforeEnd)
			{
				// copy last block
				Array.Copy(input, inputOffset + count - blockSize, endBlock2, 0, blockSize);

				// copy all but last input block to output and decrypt whole output
				Array.Copy(input, inputOffset, output, outputOffset + blockSize, count - blockSize);

				// copy the first thing
				Array.Copy(endBlock, 0, output, outputOffset, blockSize);

				// swap buffers
				byte[] tmp = endBlock;
				// Swapping the two buffers, rather than copying, keeps both at blockSize and
				// avoids a new allocation on each call.
				endBlock = endBlock2;
				endBlock2 = tmp;
			}
			else
			{
				// there was < blockSize bytes before this
				// copy the last block to the buffer
				Array.Copy(input, inputOffset + count - blockSize, endBlock, 0, blockSize);
				// The first call outputs one block fewer than it receives. With exactly one block
				// of input, it returns 0 and writes nothing.
				count -= blockSize;
				beforeEnd = true;

				// return immediately if we didn't get enough data
				if (count == 0)
					return 0;

				if (input != output)
				{
					// copy data to output if buffers are separate
					Array.Copy(input, inputOffset, output, outputOffset, count);
				}
			}
		}
		else
		{
			if (input != output)
				Array.Copy(input, inputOffset, output, outputOffset, count);
		}

		// we have filled the output buffer, process it
		return ProcessBlocks(output, outputOffset, count);
	}

	/// <summary>
	/// Processes (encryption or decryption) series of data blocks in the buffer.
	/// </summary>
	/// <param name="output">The data buffer.</param>
	/// <param name="offset">Start position offset.</param>
	/// <param name="count">Number of bytes to process.</param>
	/// <returns>The number of bytes to process that was passed in.</returns>
	private int ProcessBlocks(byte[] output, int offset, int count)
	{
		int processed = count;

		if (!encrypt)
		{
			// The loop works only on whole blocks. TransformBlock has already rejected counts that
			// are not multiples of blockSize.
			while (count >= blockSize)
			{
				// The ciphertext is saved before decrypting in place, because the in-place
				// decryption overwrites it. The saved block is the chaining value for the next
				// block.
				if (cipherMode == CipherMode.CBC)
					Array.Copy(output, offset, scratchBlock, 0, blockSize);

				cipher.DecryptBlock(output, offset, output, offset);

				if (cipherMode == CipherMode.CBC)
				{
					// xor with iv
					for (int i = 0; i < blockSize; i++)
						output[offset + i] ^= chainBlock[i];

					// swap scratchBlock and chainBlock
					byte[] tmp = scratchBlock;
					// After the swap, chainBlock holds this block's ciphertext for the next XOR, and the
					// old chaining buffer becomes scratch space.
					scratchBlock = chainBlock;
					chainBlock = tmp;
				}

				offset += blockSize;
				count -= blockSize;
			}
		}
		else
		{
			while (count > 0)
			{
				if (cipherMode == CipherMode.CBC)
				{
					for (int i = 0; i < blockSize; i++)
					{
						// The plaintext is XORed into the chaining value in place, so chainBlock becomes
						// the cipher input without needing a separate buffer.
						chainBlock[i] ^= output[offset + i];
					}
					cipher.EncryptBlock(chainBlock, 0, output, offset);
				}
				else
				{
					// ECB
					cipher.EncryptBlock(output, offset, output, offset);
				}

				// the encrypted block becomes the next iv
				if (cipherMode == CipherMode.CBC)
				{
					// The ciphertext just written is the chaining value for the next block and for
					// the next call.
					Array.Copy(output, offset, chainBlock, 0, blockSize);
				}

				offset += blockSize;
				count -= blockSize;
			}

		}												

		return processed;
	}

	/// <summary>
	/// Transforms the specified region of the specified byte array.
	/// </summary>
	/// <param name="input">The input for which to compute the transform.</param>
	/// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
	/// <param name="count">The number of bytes in the byte array to use as data.</param>
	/// <exception cref="ArgumentNullException">The method was called with parameters - null.</exception>
	/// <exception cref="ArgumentException">One of the parameters refer to illegal memory segment or offset.</exception>
	/// <exception cref="CryptographicException">The input data is illegal.</exception>
	/// <returns>The computed transform.</returns>
	public byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
	{
		if (input == null)
			throw new ArgumentNullException(StringLookup.GetString(29800));

		// Argument checking
		// Input Buffer
		if (inputOffset > input.Length)
			throw new ArgumentException(StringLookup.GetString(78499));

		if (inputOffset < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(88196), inputOffset, StringLookup.GetString(78499));

		if ((count < 0) || (inputOffset + count > input.Length))
			throw new ArgumentException(StringLookup.GetString(78707), StringLookup.GetString(35954));

		byte[] output;

		// we will perform the padding here if encrypt==true
		if (encrypt)
		{
			byte padChar;
			switch (paddingMode)
			{
				default:
					// for no padding, the data must consist of whole blocks.
					if ((count % blockSize) != 0)
						throw new CryptographicException(StringLookup.GetString(78846));

					if (count == 0)
					{
						Reset();
						return new byte[0];
					}

					output = new byte[count];
					padChar = 0;
					break;
				case PaddingMode.Zeros:
					// if we don't have anything to produce here, don't do any work, just return
					if (count == 0)
					{
						Reset();
						return new byte[0];
					}

					// 16 * ceil(count / 16)
					output = new byte[((count - 1) | (blockSize - 1)) + 1];
					padChar = 0;
					break;
				case PaddingMode.PKCS7:
					// always add at least one padding byte
					output = new byte[((count) | (blockSize - 1)) + 1];
					padChar = (byte)(output.Length - count);
					break;
			}

			// fill input buffer - padding and the cipher run at once
			Array.Copy(input, inputOffset, output, 0, count);
			for (var i = count; i < output.Length; i++)
				output[i] = padChar;

			// encrypt and return
			var outputWithPadding = new byte[output.Length];
			// When encrypting, no block is held back, so TransformBlock writes all output.Length
			// bytes. It also advances the CBC chain.
			TransformBlock(output, 0, output.Length, outputWithPadding, 0);
			Reset();
			return outputWithPadding;
		}

		// If we didn't get any data, consider this invalid data
		// we can NOT return empty data because cipher would send us count == 0
		// on the next read because the real encryption is done when input data
		// is requested and not on every Write().
		if ((count == 0) && !beforeEnd)
		{
			// if we are in unpad mode, this is invalid
			if (paddingMode == PaddingMode.PKCS7)
				throw new CryptographicException(StringLookup.GetString(77838));

			// Without unpadding, having no data and no held block is allowed and yields empty
			// output.
			Reset();
			return new byte[0];
		}

		// validate the input data
		if (((count % blockSize) != 0) || (count < 0))
			throw new CryptographicException(StringLookup.GetString(78846));

		byte[] decrypted;
		if (!beforeEnd)
		{
			// first encryption
			decrypted = new byte[count];
			Array.Copy(input, inputOffset, decrypted, 0, count);
		}
		else
		{
			// fill the parameters with the last block stored in the buffer
			decrypted = new byte[count + blockSize];
			// The held block comes before the final input, so decryption happens in stream order.
			// It is the last block only when count is 0.
			Array.Copy(endBlock, 0, decrypted, 0, blockSize);
			Array.Copy(input, inputOffset, decrypted, blockSize, count);
			count += blockSize;
		}

		// perform decryption
		ProcessBlocks(decrypted, 0, count);
		Reset();

		if (paddingMode != PaddingMode.PKCS7)
		{
			// no unpad, don't touch the data
			return decrypted;
		}
		else
		{
			// The last decrypted byte gives the pad length. It must be between 1 and the data
			// length.
			int padChar = decrypted[count - 1];

			// sanity check on character.
			if ((count < padChar) || (padChar == 0))
			{
				throw new CryptographicException(StringLookup.GetString(78738));
			}

			// Now check that the padding is okay
			count--;
			// This checks the padChar - 1 bytes before the last byte. For example, with 32 bytes
			// and padChar 4, bytes 28 to 30 must equal 4, and count ends at 28.
			for (int i = 1; i < padChar; i++)
			{
				count--;
				if (decrypted[count] != padChar)
					throw new CryptographicException(StringLookup.GetString(78738));
			}
		}

		// The result is trimmed to the data without padding. When the whole buffer was padding,
		// the result is empty.
		var finalOutput = new byte[count];
		Array.Copy(decrypted, 0, finalOutput, 0, count);
		return finalOutput;
	}

	/// <summary>
	/// Restores the chaining value and held-block state so the next message starts afresh.
	/// </summary>
	private void Reset()
	{
		if (initialIV != null)
			chainBlock = (byte[])initialIV.Clone();
		beforeEnd = false;
	}

	/// <summary>
	/// Releases resources held by the transform; there are none.
	/// </summary>
	public void Dispose() { }
}
