/*
 * Computes HMAC over any IHashAlgorithm and exposes it both as a KeyedHashAlgorithm and as an
 * IHashAlgorithm. Every constructor ends in PostCtor, which sets the block size from the digest
 * size and stores the key. PostCtor hashes a key longer than one block first, and generates 64
 * random bytes when no key is given. HashCore absorbs the inner-padded key once before the first
 * data. HashFinal finishes the inner digest and hashes it under the outer-padded key, and
 * _hashStarted links the two steps while blocking key changes in mid-message.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class HmacAlgorithm: KeyedHashAlgorithm, IHashAlgorithm, IDisposable
{
	IHashAlgorithm _hash;

	bool _hashStarted;
	int _blockSize;


	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	[Obsolete("This constructor has been deprecated. Please use HMAC(HashingAlgorithmId, byte[]) instead.")]
	[System.ComponentModel.Browsable(false)]
	public HmacAlgorithm(Type hashAlgorithm, byte[] key)
	{
		if (hashAlgorithm == null)
			throw new ArgumentNullException(StringLookup.GetString(83903));

		// Activator.CreateInstance needs a public parameterless constructor on the type.
		if (!hashAlgorithm.IsSubclassOf(typeof(HashAlgorithm)))
			throw new CryptographicException(StringLookup.GetString(79223));

		_hash = HashComputer2.WrapHashTransform((HashAlgorithm)Activator.CreateInstance(hashAlgorithm));
		PostCtor(key);
	}


	[Obsolete("This constructor has been deprecated. Please use HMAC(HashingAlgorithmId, byte[]) instead.")]
	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	public HmacAlgorithm(string hashAlgorithm, byte[] key): this(AlgorithmNames.GetHashAlgorithmId(hashAlgorithm), key)
	{ }


	internal HmacAlgorithm(HashAlgorithm hashAlgorithm, byte[] key): this(HashComputer2.WrapHashTransform(hashAlgorithm), key)
	{ }


	public HmacAlgorithm(HashingAlgorithmId hashAlgorithm, byte[] key)
	{
		_hash = new HashComputer2(hashAlgorithm).CreateHashTransform();
		PostCtor(key);
	}


	public HmacAlgorithm(HashingAlgorithmId hashAlgorithm): this(hashAlgorithm, (byte[])null)
	{ }


	internal HmacAlgorithm(IHashAlgorithm hashAlgorithm, byte[] key)
	{
		_hash = hashAlgorithm;
		PostCtor(key);
	}

	
	void PostCtor(byte[] key)
	{
		// get block size
		HashSizeValue = _hash.HashSize;

		// HashSize is in bits: digests over 256 bits, such as SHA384 and SHA512, use a 128-byte
		// block, and others use 64.
		if (HashSizeValue > 256)
			_blockSize = 128;
		else
			_blockSize = 64;

		// generate key if not specified
		if (key == null)
		{
			RandomNumberGenerator rnd = FeatureFlags2.CreateRandomGenerator();
			KeyValue = new byte[64];
			rnd.GetBytes(KeyValue);
			return;
		}

		// shorten key if it is longer than blocksize
		if (key.Length > _blockSize)
		{
			// Example: a 100-byte key with SHA256 exceeds 64 and is replaced by its 32-byte
			// digest; Reset readies the transform for the message.
			_hash.HashCore2(key, 0, key.Length);
			key = _hash.HashFinal2();
			_hash.Reset();
		}

		// clone the key
		KeyValue = (byte[])key.Clone();
	}


	[System.ComponentModel.Browsable(false)]
	[Obsolete("This constructor has been deprecated. Please use HMAC(HashingAlgorithmId) instead.")]
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	public HmacAlgorithm(Type hashAlgorithm): this(hashAlgorithm, (byte[])null)
	{ }


	[Obsolete("This constructor has been deprecated. Please use HMAC(HashingAlgorithmId) instead.")]
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public HmacAlgorithm(string hashAlgorithm): this(hashAlgorithm, (byte[])null)
	{ }


	//
	//	Summary:
	//	    KeyValue property (from KeyedHashAlgorithm)
	//	    Hmac's key must "fit" block size. If it is longer than block size, it is compressed here.
	//
	public override byte[] Key
	{
		get { return KeyValue; }
		set
		{
			// Once the inner pad has been absorbed the key stays fixed until HashFinal or
			// Initialize clears _hashStarted.
			if (_hashStarted)
				throw new CryptographicException(StringLookup.GetString(79116));

			if (value == null)
				throw new ArgumentNullException(StringLookup.GetString(26928));

			// shorten key if it is longer than blocksize
			if (value.Length > _blockSize)
			{
				_hash.HashCore2(value, 0, value.Length);
				value = _hash.HashFinal2();
				_hash.Reset();
			}

			KeyValue = (byte[]) value.Clone();
		}
	}


	public override void Initialize()
	{
		if (_hash == null)
			throw new ObjectDisposedException(StringLookup.GetString(60483));

		_hash.Reset();
		_hashStarted = false;
	}


	protected override void HashCore(byte[] array, int ibStart, int cbSize)
	{
		if (!_hashStarted)
		{
			_hashStarted = true;

			// Keys shorter than the block are zero-padded by the fresh array; no key exceeds
			// _blockSize, because longer keys were hashed down.
			byte[] ipad = new byte[_blockSize];
			Array.Copy(KeyValue, 0, ipad, 0, KeyValue.Length);

			for (int i = 0; i < _blockSize; i++)
				ipad[i] ^= 0x36;

			_hash.HashCore2(ipad, 0, _blockSize);
		}

		_hash.HashCore2(array, ibStart, cbSize);
	}
	
	
	protected override byte[] HashFinal()
	{
		byte[] hash1;
		
		// An empty message still needs the inner pad hashed before the inner digest.
		if (!_hashStarted)
			HashCore(KeyValue, 0, 0);

		// Reset after the inner digest lets the same transform compute the outer hash.
		hash1 = _hash.HashFinal2();
		_hash.Reset();

		byte[] opad = new byte[_blockSize];

		Array.Copy(KeyValue, 0, opad, 0, KeyValue.Length);

		for (int i = 0; i < _blockSize; i++)
			opad[i] ^= 0x5c;

		_hash.HashCore2(opad, 0, _blockSize);
		_hash.HashCore2(hash1, 0, hash1.Length);
		hash1 = _hash.HashFinal2();

		// Clearing _hashStarted makes the next message absorb the inner pad again.
		Array.Clear(opad, 0, _blockSize);
		_hashStarted = false;
		return hash1;
	}


	protected override void Dispose(bool disposing)
	{
		// Disposing also disposes the wrapped transform, which this object owns.
		if (disposing)
			_hash.Dispose();

		base.Dispose(disposing);
	}

	#region IHashAlgorithm implementation

	int IHashAlgorithm.HashSize
	{
		get { return HashSizeValue; }
	}


	/// <summary>
	/// These members let HmacAlgorithm serve as an IHashAlgorithm; Reset maps to Initialize, which
	/// also clears _hashStarted so the next message absorbs the inner pad again.
	/// </summary>
	void IHashAlgorithm.HashCore2(byte[] data, int index, int count)
	{
		HashCore(data, index, count);
	}


	byte[] IHashAlgorithm.HashFinal2()
	{
		return HashFinal();
	}


	void IHashAlgorithm.Reset()
	{
		Initialize();
	}
	
	#endregion
}
