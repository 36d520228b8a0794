/*
 * Builds plain and HMAC hash objects for a HashingAlgorithmId and computes one-shot digests. The
 * constructor splits the id into an algorithm and a flag bit, then validates them. State and
 * SetKey choose between a plain hash, which must have no key, and an HMAC. CreateHashAlgorithmCore
 * uses a platform HMAC class where one fits; otherwise it wraps HmacAlgorithm around
 * CreateSystemHashAlgorithm, which tries platform providers before managed ones.
 * CreateHashTransform adapts the result to IHashAlgorithm, and ComputeHashCore builds a fresh
 * transform for each call, so calls share only the mode and the key.
 */
using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

internal class HashComputer2: IDisposable
{
	/// <summary>
	/// Bit 16 of an id passed to the constructor or IsSupported; it is split off into
	/// _useLongHashes and never reaches _algorithm.
	/// </summary>
	internal const int HmacFlag = 65536;
	
	HashingAlgorithmId _algorithm;
	/// <summary>
	/// Set from HmacFlag; under FipsOnly it decides whether SHA224 and the MD ids are accepted.
	/// </summary>
	bool _useLongHashes;
	ChannelMode _mode;
	byte[] _key;

	
	public HashingAlgorithmId Algorithm
	{
		get { return _algorithm; }
	}
	
	
	public int OutputBits
	{
		// Digest bytes times eight, e.g. SHA384 gives 48 * 8 = 384; ids without a known size fall
		// back to 32 bytes, which reports 256.
		get { return 8 * GetDigestSize(_algorithm).GetValueOrDefault(32); }
	}
	
	
	public byte[] GetKey()
	{
		// Returns the stored array itself, and the HMAC paths pass that same array to their
		// constructors.
		return _key;
	}


	public void SetKey(byte[] value)
	{
		// Stores a copy, so later changes to the caller's array have no effect; null returns the
		// computer to the keyless state that Plain mode requires.
		if (value == null)
			_key = null;
		else
			_key = (byte[]) value.Clone();
	}


	public ChannelMode State
	{
		get { return _mode; }
		set
		{
			// Only Plain and Hmac are accepted; any other value throws and leaves the mode
			// unchanged.
			switch (value) 
			{
				case ChannelMode.Plain:
				case ChannelMode.Hmac:
					_mode = value;
					break;

				default:
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(78907));
			}
		}
	}


	public HashComputer2(HashingAlgorithmId algorithm)
	{
		// Example: MD5 | 65536 gives flag true and algorithm MD5; masking with 0xffff also drops
		// any bits above the flag.
		_useLongHashes = (algorithm & (HashingAlgorithmId) HmacFlag) != 0;
		_algorithm = algorithm & (HashingAlgorithmId) 0xffff;
		
		// Throws for unknown ids, and under FipsOnly for SHA224 and the MD ids unless the flag was
		// set.
		ValidateAlgorithm(_algorithm, _useLongHashes);
	}

	internal HashComputer2(HashingAlgorithmId algorithm, bool useLongHashes)
		: this(algorithm | (useLongHashes ? (HashingAlgorithmId)65536 : 0))
	{}

	
	internal static void ValidateAlgorithm(HashingAlgorithmId algorithm, bool useLongHashes)
	{
		bool fipsEnforced = FeatureFlags2.FipsOnly;

		switch (algorithm)
		{
			case HashingAlgorithmId.SHA224:
			case HashingAlgorithmId.MD4:
			case HashingAlgorithmId.MD5:
			case HashingAlgorithmId.MD2:
				// Under FipsOnly these ids pass only with the flag; without FipsOnly they always
				// pass.
				if (fipsEnforced && useLongHashes == false)
					throw new CryptographicException(StringLookup.GetString(78885) + algorithm + StringLookup.GetString(79065));
				break;

			case HashingAlgorithmId.SHA1:
			case HashingAlgorithmId.SHA256:
			case HashingAlgorithmId.SHA384:
			case HashingAlgorithmId.SHA512:
				break;

			default:
				throw new CryptographicException(StringLookup.GetString(83242));
		}
	}

	
	// returns true if specified hmac alg. identifier is valid
	public static bool IsSupported(HashingAlgorithmId algorithm)
	{
		// Same rules as ValidateAlgorithm, but answers false instead of throwing; e.g. MD5 under
		// FipsOnly is true only with bit 16 set.
		bool useLongHashes = (algorithm & (HashingAlgorithmId)HmacFlag) != 0;
		HashingAlgorithmId testHm = (HashingAlgorithmId)((int)algorithm & 0xffff);

		switch (testHm)
		{
			case HashingAlgorithmId.SHA224:
			case HashingAlgorithmId.MD4:
			case HashingAlgorithmId.MD5:
			case HashingAlgorithmId.MD2:
				if (FeatureFlags2.FipsOnly)
					return useLongHashes;
				return true;

			case HashingAlgorithmId.SHA1:
			case HashingAlgorithmId.SHA256:
			case HashingAlgorithmId.SHA384:
			case HashingAlgorithmId.SHA512:
				return true;

			default:
				return false;
		}
	}

	
	internal static bool IsSupportedWithFlag(HashingAlgorithmId algorithm, bool useLongHashes)
	{
		return IsSupported(useLongHashes ? algorithm | (HashingAlgorithmId)65536 : algorithm);
	}

	
	internal static int? GetDigestSize(HashingAlgorithmId algorithm)
	{
		switch (algorithm)
		{
			case HashingAlgorithmId.MD4:
			case HashingAlgorithmId.MD5:
				return 16;

			case HashingAlgorithmId.SHA1:
				return 20;

			case HashingAlgorithmId.SHA224:
			    return 28;

			case HashingAlgorithmId.SHA256:
				return 32;

			case HashingAlgorithmId.SHA384:
				return 48;

			case HashingAlgorithmId.SHA512:
				return 64;

			default:
				return null;
		}
	}


	private static HashAlgorithm CreateImplicitSha2HashAlgorithm(HashingAlgorithmId algorithm)
	{
		// The CryptoServiceProvider classes are tried first; only PlatformNotSupportedException is
		// caught, so other failures propagate.
		try
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA256:
					return new SHA256CryptoServiceProvider();

				case HashingAlgorithmId.SHA384:
					return new SHA384CryptoServiceProvider();

				case HashingAlgorithmId.SHA512:
					return new SHA512CryptoServiceProvider();
			}
		}
		catch (PlatformNotSupportedException)
		{}

		// Reached when the provider class could not be created; under FipsOnly no other
		// implementation is accepted.
		if (FeatureFlags2.FipsOnly)
			throw new CryptographicException(StringLookup.GetString(79098) + algorithm + StringLookup.GetString(79082));

		// Without FipsOnly the Create factories come next, and the managed implementation is the
		// last resort.
		try
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA256:
					return SHA256.Create();

				case HashingAlgorithmId.SHA384:
					return SHA384.Create();

				case HashingAlgorithmId.SHA512:
					return SHA512.Create();
			}
		}
		catch (PlatformNotSupportedException)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA256:
				case HashingAlgorithmId.SHA384:
				case HashingAlgorithmId.SHA512:
					return new ManagedHashAlgorithm(algorithm);
			}
		}

		// Only ids other than SHA256, SHA384 and SHA512 reach this null.
		return null;
	}

	
	public HashAlgorithm CreateHashAlgorithm()
	{
		return CreateHashAlgorithmCore(true);
	}
	
	
	internal HashAlgorithm CreateHashAlgorithmCore(bool genHmacKey)
	{
		HashAlgorithm result = null;

		// A plain hash must have no key; a key set while in Plain mode makes this throw rather
		// than being ignored.
		if (_mode == ChannelMode.Plain)
		{
			if (_key != null)
				throw new CryptographicException(StringLookup.GetString(78984));

			result = CreateSystemHashAlgorithm(_algorithm, _useLongHashes);
			return result;
		}

		if (_mode != ChannelMode.Hmac)
			throw new CryptographicException(StringLookup.GetString(37138));

		// Without a key, genHmacKey true lets the HMAC objects create their own random key; false,
		// the CreateHashTransform path, throws.
		bool hasKey = (_key != null);
		
		if ((hasKey == false) && (genHmacKey == false))
			throw new CryptographicException(StringLookup.GetString(79016));

		switch (_algorithm)
		{
			case HashingAlgorithmId.SHA1:
				result = hasKey ? new HMACSHA1(_key) : new HMACSHA1();
				break;
			
			case HashingAlgorithmId.SHA256:
				// Under Mono, and for SHA384 and SHA512 also when HasRuntimeType is set, the
				// platform HMAC class is skipped and result stays null.
				if (FeatureFlags2.IsMono)
					break;

				result = hasKey ? new HMACSHA256(_key) : new HMACSHA256();
				break;
			
			case HashingAlgorithmId.SHA384:
				if (FeatureFlags2.IsMono || CoreUtilities.HasRuntimeType)
					break;

				result = hasKey ? new HMACSHA384(_key) : new HMACSHA384();
				break;

			case HashingAlgorithmId.SHA512:
				if (FeatureFlags2.IsMono || CoreUtilities.HasRuntimeType)
					break;

				result = hasKey ? new HMACSHA512(_key) : new HMACSHA512();
				break;

			case HashingAlgorithmId.MD5:
				if (FeatureFlags2.IsMono)
					break;

				result = hasKey ? new HMACMD5(_key) : new HMACMD5();
				break;
		}

		// SHA224, MD4 and MD2, plus the cases skipped above, get HmacAlgorithm over a system hash;
		// with a null key it generates one itself.
		if (result == null)
			result = new HmacAlgorithm(CreateSystemHashAlgorithm(_algorithm, _useLongHashes), _key);

		return result;
	}


	public IHashAlgorithm CreateHashTransform()
	{
		// Passes false, so Hmac mode needs a key set through SetKey.
		var transform = CreateHashAlgorithmCore(false);
		return WrapHashTransform(transform);
	}


	internal static HashAlgorithm CreateSystemHashAlgorithm(HashingAlgorithmId algorithm, bool useLongHashes)
	{
		HashAlgorithm ret;
		
		switch (algorithm)
		{
		case HashingAlgorithmId.SHA1:
			ret = SHA1.Create();
			break;

		case HashingAlgorithmId.SHA256:
		case HashingAlgorithmId.SHA384:
		case HashingAlgorithmId.SHA512:
			ret = CreateImplicitSha2HashAlgorithm(algorithm);
			break;

		default:
			ret = null;
			break;
		}

		// SHA1 and SHA-2 come from the platform; any other id continues below.
		if (ret != null)
			return ret;

		// Under FipsOnly the flag is required; with it, SHA224, MD5 and MD4 get managed
		// implementations built with true, and other ids fall through to the selection below.
		if (FeatureFlags2.FipsOnly)
		{
			if (useLongHashes == false)
				throw new CryptographicException(StringLookup.GetString(78885) + algorithm + StringLookup.GetString(79065));
			
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA224:
					return new ManagedHashAlgorithm(algorithm);

				case HashingAlgorithmId.MD5:
					return new ManagedMd5(true);

				case HashingAlgorithmId.MD4:
					return new ManagedMd5Algorithm(true);
			}
		}

		if (algorithm == HashingAlgorithmId.SHA224)
			return new ManagedHashAlgorithm(algorithm);

		// Non-FIPS selection: MD5 uses the platform factory except under Mono, and unknown ids
		// throw.
		switch (algorithm)
		{
			case HashingAlgorithmId.MD2:
				return new Crc32Hash();

			case HashingAlgorithmId.MD4:
				return new ManagedMd5Algorithm();

			case HashingAlgorithmId.MD5:
				return FeatureFlags2.IsMono ? new ManagedMd5(true) : (HashAlgorithm) MD5.Create();

			default:
				throw new CryptographicException(StringLookup.GetString(79178));
		}
	}

	
	internal static IHashAlgorithm WrapHashTransform(HashAlgorithm hash)
	{
		// The managed MD classes expose their own IHashAlgorithm cores, which are returned
		// directly; every other HashAlgorithm is adapted by SystemHashTransform.
		if (hash is ManagedMd5 md5)
			return md5.GetCore();

		if (hash is ManagedMd5Algorithm mdFour)
			return mdFour.GetCore();

		return new SystemHashTransform(hash);
	}


	public byte[] ComputeHash(byte[] data)
	{
		// A null data array throws NullReferenceException here, because Length is read first.
		return ComputeHashCore(data, 0, data.Length);
	}


	public byte[] ComputeHashCore(byte[] data, int offset, int count)
	{
		// A new transform per call keeps calls independent; it is disposed after the final digest
		// is read.
		using (IHashAlgorithm hash = CreateHashTransform())
		{
			hash.HashCore2(data, offset, count);
			return hash.HashFinal2();
		}
	}


	public static byte[] ComputeHash(HashingAlgorithmId algorithm, byte[] data)
	{
		return ComputeHash(algorithm, data, 0, data.Length);
	}


	public static byte[] ComputeHash(HashingAlgorithmId algorithm, byte[] data, int offset, int count)
	{
		// The id may carry the HmacFlag bit; the new computer has no key and its mode is the
		// default ChannelMode value.
		using (HashComputer2 computer = new HashComputer2(algorithm))
		{
			return computer.ComputeHashCore(data, offset, count);
		}
	}


	public void Dispose()
	{}


	/// <summary>
	/// Adapts a HashAlgorithm to IHashAlgorithm through TransformBlock and TransformFinalBlock, and
	/// clears it on Dispose.
	/// </summary>
	private class SystemHashTransform: IHashAlgorithm, IDisposable
	{
		private readonly HashAlgorithm _hash;
		private readonly byte[] _empty;

		public SystemHashTransform(HashAlgorithm hash)
		{
			_hash = hash;
			_empty = new byte[0];
		}


		int IHashAlgorithm.HashSize
		{
			get { return _hash.HashSize; }
		}


		void IHashAlgorithm.HashCore2(byte[] data, int index, int count)
		{
			// The output buffer is the input at the same offset, so the copy TransformBlock makes
			// leaves the data unchanged.
			_hash.TransformBlock(data, index, count, data, index);
		}


		byte[] IHashAlgorithm.HashFinal2()
		{
			// Finalizing with the zero-length array adds no bytes; Hash can be read only after
			// this call.
			_hash.TransformFinalBlock(_empty, 0, 0);
			return _hash.Hash;
		}


		void IHashAlgorithm.Reset()
		{
			_hash.Initialize();
		}


		void IDisposable.Dispose()
		{
			_hash.Clear();
		}
	}
}
