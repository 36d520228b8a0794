/*
 * Encrypts and decrypts record bodies in place with an authenticated cipher, each object keeping
 * its own record counter. Every call builds associated data from that counter and the 5-byte
 * record header, and derives the nonce from the key bytes with the counter XORed into nonce bytes
 * 4 to 11, so both sides must process records in the same order.
 */
using System;
using Rebex.Net;

internal class RecordEncryptor : RecordTransform
{
	readonly IEncryptTransform cipher;
	long totalBytesProcessed;

	public RecordEncryptor(IEncryptTransform cipher, byte[] key)
		: base(key)
	{
		this.cipher = cipher;
	}

	public override int ProcessRecord(byte[] b, int length)
	{
		// The counter fills scratch bytes 0 to 7 big-endian and the header goes into bytes 8 to
		// 12, before the header length is rewritten.
		ByteArrayUtilities.WriteInt64BigEndian(scratch, 0, totalBytesProcessed);
		totalBytesProcessed++;

		// process the record header
		Array.Copy(b, 0, scratch, 8, 5);

		cipher.SetAssociatedData(scratch);

		key.CopyTo(nonce, 0);

		int i;
		for (i = 0; i < 8; i++)
			nonce[i + 4] ^= scratch[i];

		cipher.SetNonce(nonce);

		int outputSize = cipher.TransformFinalBlock(b, 5, length - 5, b, 5);
		outputSize += cipher.CopyTag(b, 5 + outputSize);
		outputSize += 5;

		// overwrite the header with the new length
		b[3] = (byte)((outputSize - 5) >> 8);
		b[4] = (byte)((outputSize - 5) & 0xFF);

		return outputSize;
	}

	public override void Release()
	{
		cipher.Dispose();
	}
}

internal class RecordDecryptor2 : RecordTransform
{
	readonly IDecryptTransform cipher;
	long totalBytesProcessed;

	public RecordDecryptor2(IDecryptTransform cipher, byte[] key)
		: base(key)
	{
		this.cipher = cipher;
	}

	public override int ProcessRecord(byte[] b, int length)
	{
		// The last 16 bytes are the tag, and the header length is reset to the remaining body size
		// before the header becomes associated data; for example, 121 bytes in leaves a length of
		// 105 and a header length of 100.
		cipher.SetTag(b, length - 16, 16);
		length -= 16;

		// process the record header
		b[3] = (byte)((length - 5) >> 8);
		b[4] = (byte)((length - 5) & 0xFF);
		Array.Copy(b, 0, scratch, 8, 5);

		ByteArrayUtilities.WriteInt64BigEndian(scratch, 0, totalBytesProcessed);
		totalBytesProcessed++;

		cipher.SetAssociatedData(scratch);

		key.CopyTo(nonce, 0);

		int i;
		for (i = 0; i < 8; i++)
			nonce[i + 4] ^= scratch[i];

		cipher.SetNonce(nonce);

		try
		{
			int resultSize = cipher.TransformFinalBlock(b, 5, length - 5, b, 5);
			return resultSize + 5;
		}
		catch (Exception e)
		{
			// Any exception from the cipher surfaces as a DecryptionFailed alert.
			throw new TlsException(AlertCode.DecryptionFailed, e);
		}
	}

	public override void Release()
	{
		cipher.Dispose();
	}
}
