/*
 * Decrypting side of the authenticated cipher. The caller stores the expected 16-byte tag with
 * SetTag before any data. After the final block has been decrypted, the computed tag is compared
 * with it in constant time, and a mismatch throws.
 */
using System;
using System.Security.Cryptography;

internal class AeadDecryptor : AeadTransformBase, IDecryptTransform, ICryptoTransformEx, ICryptoTransform, IDisposable
{
	private byte[] _expectedTag;

	public AeadDecryptor(byte[] key)
		: base(key, AeadDirection.Decrypt)
	{
	}

	public void SetTag(byte[] tag, int offset, int count)
	{
		CoreUtilities.ValidateBufferRangeDetailed(tag, StringLookup.GetString(20084), offset, StringLookup.GetString(7007), count, StringLookup.GetString(35954));
		if (count != 16)
		{
			throw new ArgumentException(StringLookup.GetString(78566) + 16 + StringLookup.GetString(78458));
		}
		_expectedTag = new Segment<byte>(tag, offset, count).ToArray();
	}

	protected override void EnsureInitialized()
	{
		base.EnsureInitialized();
		// Data cannot be processed until SetTag has run; the base check runs first.
		if (_expectedTag == null)
		{
			throw new InvalidOperationException(StringLookup.GetString(78466));
		}
	}

	protected override void OnFinalBlock()
	{
		byte[] array = ReadTag();
		if (!ByteArrayUtilities.RangeEqualsConstantTime(array, 0, _expectedTag, 0, array.Length))
		{
			throw new CryptographicException(StringLookup.GetString(75329));
		}
	}
}
