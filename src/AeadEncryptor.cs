/*
 * Encrypting side of the authenticated cipher; after the final block, CopyTag writes the 16-byte
 * tag into the caller's buffer and returns its length.
 */
using System;
using System.Security.Cryptography;

internal class AeadEncryptor : AeadTransformBase, IEncryptTransform, ICryptoTransformEx, ICryptoTransform, IDisposable
{
	public AeadEncryptor(byte[] key)
		: base(key, AeadDirection.Encrypt)
	{
	}

	public int CopyTag(byte[] buffer, int offset)
	{
		byte[] array = ReadTag();
		Array.Copy(array, 0, buffer, offset, array.Length);
		return array.Length;
	}
}
