using System;

/// <summary>
/// Derives the SSH session keys (RFC 4253, 7.2): K1 = HASH(K || H || letter || session_id) and
/// each further block HASH(K || H || K1 || ... || Kn), until the requested length is reached.
/// </summary>
internal class KeyDerivation2
{
	private readonly IDerivedTransform transform;
	private readonly byte[] exchangeHash;
	private readonly byte[] sessionId;

	public KeyDerivation2(IDerivedTransform transform, byte[] exchangeHash, byte[] sessionId)
	{
		this.transform = transform;
		this.exchangeHash = exchangeHash;
		this.sessionId = sessionId;
	}

	/// <summary>
	/// Derives a key of the given length for the given letter ('A' to 'F').
	/// </summary>
	public byte[] DeriveKey(char letter, int length)
	{
		byte[] first = new byte[this.exchangeHash.Length + 1 + this.sessionId.Length];
		Buffer.BlockCopy(this.exchangeHash, 0, first, 0, this.exchangeHash.Length);
		first[this.exchangeHash.Length] = (byte)letter;
		Buffer.BlockCopy(this.sessionId, 0, first, this.exchangeHash.Length + 1, this.sessionId.Length);

		byte[] key = this.transform.ComputeHash(null, first);
		while (key.Length < length)
		{
			byte[] input = new byte[this.exchangeHash.Length + key.Length];
			Buffer.BlockCopy(this.exchangeHash, 0, input, 0, this.exchangeHash.Length);
			Buffer.BlockCopy(key, 0, input, this.exchangeHash.Length, key.Length);
			byte[] next = this.transform.ComputeHash(null, input);

			byte[] longer = new byte[key.Length + next.Length];
			Buffer.BlockCopy(key, 0, longer, 0, key.Length);
			Buffer.BlockCopy(next, 0, longer, key.Length, next.Length);
			key = longer;
		}

		if (key.Length == length)
			return key;

		byte[] result = new byte[length];
		Buffer.BlockCopy(key, 0, result, 0, length);
		return result;
	}
}
