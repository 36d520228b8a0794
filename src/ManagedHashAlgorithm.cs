/// <exclude />
class ManagedHashAlgorithm:System.Security.Cryptography.HashAlgorithm
{
	/// <summary>
	/// Block hash that does the real work; it is set to null by Dispose, and every member checks
	/// for null first and throws ObjectDisposedException.
	/// </summary>
	private BlockHashBase m_bfValue;
	/// <summary>
	/// Set by HashFinal and cleared by Initialize. While it is set, HashCore throws, so no more
	/// data can be added to a finished digest until Initialize runs.
	/// </summary>
	private bool m_bfDone;

	internal ManagedHashAlgorithm(Rebex.Security.Cryptography.HashingAlgorithmId algorithm)
	{
		m_bfValue = BlockHashBase.Create(algorithm);
		// Copies the block hash's size into the base class field so HashSize reports it.
		HashSizeValue = m_bfValue.HashSize;
		// Resets the block hash so the instance is ready for data right after construction.
		Initialize();
	}

	public static ManagedHashAlgorithm CreateDefault()
	{
		// The default instance computes SHA-256.
		return new Sha256Hash2();
	}

	public override void Initialize()
	{
		// Reads the field into a local once, so the null check and the call below use the same
		// reference.
		var provider = m_bfValue;
		if (provider == null)
		{
			throw new System.ObjectDisposedException(null, StringLookup.GetString(77957));
		}

		m_bfDone = false;
		provider.Reset();
	}

	protected override void HashCore(byte[] array, int ibStart, int cbSize)
	{
		var provider = m_bfValue;
		if (provider == null)
		{
			throw new System.ObjectDisposedException(null, StringLookup.GetString(77957));
		}
		if (m_bfDone)
		{
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(78000));
		}
		provider.HashCore2(array, ibStart, cbSize);
	}

	protected override byte[] HashFinal()
	{
		var provider = m_bfValue;
		if (provider == null)
		{
			throw new System.ObjectDisposedException(null, StringLookup.GetString(77957));
		}
		// Marks the digest finished before producing it, which blocks HashCore until Initialize is
		// called.
		m_bfDone = true;
		return provider.HashFinal2();
	}

	/// <exclude />
	protected override void Dispose(bool disposing)
	{
		// On the finalizer path (disposing false) the block hash is left alone.
		if (!disposing)
		{
			return;
		}
		var tmp = m_bfValue;
		if (tmp == null)
		{
			return;
		}
		// The field is cleared before the block hash is disposed, so a second Dispose returns
		// early and any later call throws ObjectDisposedException.
		m_bfValue = null;
		tmp.Dispose();
	}
}

/// <exclude />
class Sha256Hash2:ManagedHashAlgorithm
{
	public Sha256Hash2()
		: base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA256)
	{ }

	public static Sha256Hash2 CreateSha256()
	{
		return new Sha256Hash2();
	}
}

/// <exclude />
class Sha384Hash:ManagedHashAlgorithm
{
	public Sha384Hash()
		: base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA384)
	{ }

	public static Sha384Hash CreateSha384()
	{
		return new Sha384Hash();
	}
}

/// <exclude />
class Sha512Hash2:ManagedHashAlgorithm
{
	public Sha512Hash2()
		: base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA512)
	{ }

	public static Sha512Hash2 CreateSha512()
	{
		return new Sha512Hash2();
	}
}
