using System;
using System.Security.Cryptography;

/// <summary>
/// Represents the base class of the symmetric algorithms backed by a native BCrypt provider.
/// </summary>
internal abstract class BcryptSymmetricAlgorithm : ISymmetricAlgorithm
{
	/// <summary>
	/// A BCrypt provider object that defines which concrete BCrypt implementation to use.
	/// </summary>
	private readonly SymmetricAlgorithmDescriptor descriptor;

	/// <summary>
	/// Null until first read of InitVector, which then fills it through CreateRandomIV; a null
	/// assigned through the setter brings back that lazy generation.
	/// </summary>
	private byte[] initVector;
	/// <summary>
	/// Null until first read of KeyBytes, which then creates a random key of KeyLengthBits bits.
	/// </summary>
	private byte[] keyBytes;
	private int keyLengthBits;

	internal BcryptSymmetricAlgorithm(AlgorithmName algorithm, CipherMode mode)
	{
		if (algorithm == null) throw new ArgumentNullException(StringLookup.GetString(88104));
		// A descriptor that cannot be built for this algorithm and mode comes back as null and is
		// reported as an argument error, not a null-reference failure later.
		descriptor = SymmetricAlgorithmDescriptor.CreateWithProviderMode(algorithm, mode) ?? throw new ArgumentException(StringLookup.GetString(88104));

		// The key length starts at the provider's minimum, so a random key created before any
		// explicit size is set has that minimum length.
		InitializeKeyLength();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="BcryptSymmetricAlgorithm"/> class.
	/// </summary>
	/// <param name="provider">The <see cref="SymmetricAlgorithmDescriptor"/> provider instance to use.</param>
	internal BcryptSymmetricAlgorithm(SymmetricAlgorithmDescriptor provider)
	{
		if (provider == null) throw new ArgumentNullException(StringLookup.GetString(88096));
		descriptor = provider;

		InitializeKeyLength();
	}

	/// <summary>
	/// Gets the block sizes of the provider.
	/// </summary>
	public virtual KeySizes[] SupportedBlockSizes
	{
		get
		{
			return descriptor.BlockSizes;
		}
	}

	/// <summary>
	/// Gets an object that represents the bcrypt provider.
	/// </summary>
	public virtual SymmetricAlgorithmDescriptor Provider
	{
		get
		{
			return descriptor;
		}
	}

	/// <summary>
	/// Gets or sets the key for the algorithm.
	/// A random key is generated when none has been set.
	/// </summary>
	public virtual byte[] Key
	{
		get
		{
			EnsureKey();
			return keyBytes;
		}
		set
		{
			// Setting a key also sets KeyLengthBits from its length, so the provider's size check
			// runs first and a key of illegal length is rejected before it is stored; null skips
			// the check and clears the key.
			if (value != null)
				KeyLengthBits = DsaBlobUtil.BytesToBits(value.Length);
			this.keyBytes = value;
		}
	}

	/// <summary>
	/// Gets or sets the key length, in bits.
	/// </summary>
	public virtual int KeyLengthBits
	{
		get
		{
			return keyLengthBits;
		}
		set
		{
			// Validation runs before the assignment, so a rejected size leaves the previous length
			// in place.
			descriptor.ValidateKeySize(value);
			keyLengthBits = value;
		}
	}

	/// <summary>
	/// Gets or sets the initialization vector (IV) for the algorithm.
	/// A random IV is generated when none has been set.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">
	/// The value of the property does not have a valid size.
	/// </exception>
	public virtual byte[] IV
	{
		get
		{
			EnsureIV();
			return initVector;
		}

		set
		{
			if (!IsValidIVSize(value))
				throw new ArgumentOutOfRangeException(StringLookup.GetString(26928));
			initVector = value;
		}
	}

	/// <summary>
	/// Gets the legal key sizes of the provider.
	/// </summary>
	public virtual KeySizes[] LegalKeySizes
	{
		get
		{
			return descriptor.LegalKeySizes;
		}
	}

	/// <summary>
	/// Creates a symmetric encryptor object with the current key (<see cref="Key"/>)
	/// and initialization vector (<see cref="IV"/>) properties.
	/// </summary>
	/// <returns>
	/// A symmetric encryptor object.
	/// </returns>
	public virtual ICryptoTransform CreateEncryptor()
	{
		return CreateEncryptor(Key, IV);
	}

	/// <summary>
	/// Creates a symmetric encryptor object with the specified key and initialization vector.
	/// </summary>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm.</param>
	/// <param name="rgbIV">The initialization vector to use for the symmetric algorithm.</param>
	/// <returns>
	/// A symmetric encryptor object.
	/// </returns>
	public virtual ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
	{
		return CreateTransform(BlockMode.Encrypt, rgbKey, rgbIV);
	}

	/// <summary>
	/// Creates a symmetric decryptor object with the current key (<see cref="Key"/>)
	/// and initialization vector (<see cref="IV"/>) properties.
	/// </summary>
	/// <returns>
	/// A symmetric decryptor object.
	/// </returns>
	public virtual ICryptoTransform CreateDecryptor()
	{
		return CreateDecryptor(Key, IV);
	}

	/// <summary>
	/// Creates a symmetric decryptor object with the specified key and initialization vector.
	/// </summary>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm.</param>
	/// <param name="rgbIV">The initialization vector to use for the symmetric algorithm.</param>
	/// <returns>
	/// A symmetric decryptor object.
	/// </returns>
	public virtual ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
	{
		return CreateTransform(BlockMode.Decrypt, rgbKey, rgbIV);
	}

	/// <summary>
	/// Generates a random initialization vector (IV) to use for the algorithm.
	/// </summary>
	public virtual void CreateRandomIV()
	{
		// The random IV is sized by the descriptor's block length, the same value IsValidIVSize
		// compares against, so the setter's check always passes here.
		this.IV = descriptor.GenerateBlockSizedIV();
	}

	/// <summary>
	/// Generates a random key (Key) to use for the algorithm.
	/// </summary>
	public virtual void CreateRandomKey()
	{
		// KeyLengthBits is converted to bytes for generation; for example 256 bits gives a 32-byte
		// key.
		Key = descriptor.GenerateKey(DsaBlobUtil.BitsToBytes(KeyLengthBits));
	}

	/// <summary>
	/// Determines whether the specified initialization vector has a valid size for the current algorithm.
	/// </summary>
	/// <param name="bytes">The initialization vector for the current algorithm.</param>
	/// <returns><b>true</b> if the specified value is <b>null</b> or valid; otherwise, <b>false</b>.</returns>
	protected virtual bool IsValidIVSize(byte[] bytes)
	{
		// Null passes so the IV can be cleared and generated again on the next read.
		return bytes == null || bytes.Length == descriptor.BlockLength;
	}

	/// <summary>
	/// Creates a symmetric encryptor or decryptor object with the specified key and initialization vector (IV).
	/// </summary>
	/// <param name="operation">Defines whether the transform encrypts or decrypts.</param>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm (cannot be <b>null</b>).</param>
	/// <param name="rgbIV">The initialization vector to use for the symmetric algorithm or <b>null</b>.</param>
	/// <returns>
	/// A symmetric encryptor or decryptor object (based on <paramref name="operation"/> parameter)
	/// using the <paramref name="rgbKey"/> and <paramref name="rgbIV"/>.
	/// </returns>
	internal virtual ICryptoTransform CreateTransform(BlockMode operation, byte[] rgbKey, byte[] rgbIV)
	{
		// A fresh native handle is opened for every transform; the transform takes ownership and
		// disposes it together with its key handle.
		return new NativeCipherTransform(new CipherOperationParams(descriptor.OpenNativeHandle(), operation, rgbKey, rgbKey.Length, rgbIV, descriptor.BlockLength));
	}

	/// <summary>
	/// Runs from both constructors so the key length is valid before any key is generated.
	/// </summary>
	private void InitializeKeyLength()
	{
		keyLengthBits = descriptor.GetMinKeySize();
	}

	private void EnsureKey()
	{
		if (keyBytes == null)
			CreateRandomKey();
	}

	private void EnsureIV()
	{
		if (initVector == null)
			CreateRandomIV();
	}
}
