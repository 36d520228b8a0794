using System;
using System.Security.Cryptography;

/// <summary>
/// Encapsulates the Galois Counter Mode (GCM) version of the algorithm.
/// </summary>
internal class GcmBcryptAlgorithm : BcryptSymmetricAlgorithm, ITransformFactory
{
	/// <summary>
	/// Indicates that the nonce (IV) size should be 12 bytes.
	/// </summary>
	public const string NonceSizeMessage = "AesGcmBcryptAlgorithm  - Nonce (IV) should have size 12 bytes.";

	/// <summary>
	/// Kept between 1 and 16 by the TagSize setter; Initialize sets it to 16.
	/// </summary>
	private int tagSize;
	/// <summary>
	/// When null, CreateTransform falls back to GetDefaultNonce, which differs between encryption
	/// and decryption.
	/// </summary>
	private byte[] nonce;
	private byte[] associatedData;

	/// <summary>
	/// Initializes a new instance of the <see cref="GcmBcryptAlgorithm"/> class.
	/// </summary>
	public GcmBcryptAlgorithm()
		: base(SymmetricAlgorithmDescriptor.CreateWithProvider(AlgorithmName.BaseTwelve, StringLookup.GetString(88317)))
	{
		Initialize();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="GcmBcryptAlgorithm"/> class.
	/// </summary>
	/// <param name="provider">The <see cref="SymmetricAlgorithmDescriptor"/> provider instance to use.</param>
	public GcmBcryptAlgorithm(SymmetricAlgorithmDescriptor provider)
		: base(provider)
	{
		Initialize();
	}

	/// <summary>
	/// Gets or sets the nonce for the algorithm.
	/// </summary>
	public virtual byte[] Nonce
	{
		get
		{
			return nonce;
		}
		set
		{
			nonce = value;
		}
	}

	/// <summary>
	/// Gets or sets the authentication tag size, in bytes.<br />
	/// The default is <b>16</b> bytes; values from <b>1</b> to <b>16</b> are accepted.
	/// </summary>
	public virtual int TagSize
	{
		get
		{
			return tagSize;
		}
		set
		{
			if (value <= 0 || value > 16)
				throw new ArgumentOutOfRangeException(StringLookup.GetString(26928));
			tagSize = value;
		}
	}

	public virtual byte[] AssociatedData
	{
		get
		{
			return associatedData;
		}
		set
		{
			associatedData = value;
		}
	}

	/// <summary>
	/// Creates a symmetric decryptor object.
	/// </summary>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm.</param>
	/// <param name="authenticatedData">Cipher parameters defining the tag size.</param>
	/// <returns>
	/// A symmetric decryptor object.
	/// </returns>
	public virtual IEncryptTransform CreateDecryptor(byte[] rgbKey, CipherParameters authenticatedData)
	{
		return CreateAeadTransform(BlockMode.Decrypt, rgbKey, authenticatedData);
	}

	/// <summary>
	/// Creates a symmetric encryptor object.
	/// </summary>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm.</param>
	/// <param name="authenticatedData">Cipher parameters defining the tag size.</param>
	/// <returns>
	/// A symmetric encryptor object.
	/// </returns>
	public virtual IDecryptTransform CreateEncryptor(byte[] rgbKey, CipherParameters authenticatedData)
	{
		return CreateAeadTransform(BlockMode.Encrypt, rgbKey, authenticatedData);
	}

	/// <summary>
	/// Generates a random initialization vector (IV) to use for the algorithm.
	/// </summary>
	public override void CreateRandomIV()
	{
		// GCM uses a 12-byte IV instead of the descriptor's block length, matching IsValidIVSize
		// below.
		this.IV = Provider.GenerateIV(12);
	}

	/// <summary>
	/// Determines whether the specified initialization vector has a valid size for the current algorithm.
	/// </summary>
	/// <param name="bytes">The initialization vector for the current algorithm.</param>
	/// <returns><b>true</b> if the specified value is <b>null</b> or valid; otherwise, <b>false</b>.</returns>
	protected override bool IsValidIVSize(byte[] bytes)
	{
		return bytes == null || bytes.Length == 12; // 96 bits
	}

	/// <summary>
	/// Creates a symmetric encryptor or decryptor object with the specified key and initialization vector (IV).
	/// </summary>
	/// <param name="operation">Defines whether the transform encrypts or decrypts.</param>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm (cannot be <b>null</b>).</param>
	/// <param name="rgbIV">The initialization vector to use for the symmetric algorithm.</param>
	/// <returns>
	/// A symmetric encryptor or decryptor object (based on <paramref name="operation"/> parameter)
	/// using the <paramref name="rgbKey"/> and <paramref name="rgbIV"/>.
	/// </returns>
	internal override ICryptoTransform CreateTransform(BlockMode operation, byte[] rgbKey, byte[] rgbIV)
	{
		// A Nonce that has been set takes precedence; only when it is null does the per-direction
		// default apply.
		byte[] initializationVector = Nonce ?? GetDefaultNonce(operation);
		return CreateGcmTransform(operation, rgbKey, rgbIV, TagSize, initializationVector, AssociatedData);
	}

	private byte[] GetDefaultNonce(BlockMode operation)
	{
		// When encrypting with no Nonce the result is null, so the transform accepts a tag instead
		// of supplying one; when decrypting, 16 random bytes fill the tag slot until SetTag
		// replaces them.
		return Nonce ?? (operation == BlockMode.Encrypt ? null : Provider.GenerateRandomBytes(16));
	}

	private void Initialize()
	{
		Nonce = null;
		// Goes through the TagSize setter, so the default is checked against the same 1..16 range
		// that callers must meet.
		TagSize = 16;// default tag length
	}

	private GcmCryptoTransform CreateAeadTransform(BlockMode operation, byte[] rgbKey, CipherParameters authenticatedData)
	{
		if (rgbKey == null) throw new ArgumentNullException(StringLookup.GetString(88301));
		if (authenticatedData == null) throw new ArgumentNullException(StringLookup.GetString(58776));
		// The key length is checked here because this path skips the KeyBytes setter, which would
		// otherwise validate it.
		Provider.ValidateKeySize(DsaBlobUtil.BytesToBits(rgbKey.Length));

		// Nonce and associated data start as null, so the caller supplies the tag and associated
		// data on the returned transform before use; the tag length comes from
		// authenticatedData.BlockSize.
		return CreateGcmTransform(operation, rgbKey, null, authenticatedData.BlockSize, null, null);
	}

	/// <summary>
	/// Creates a <see cref="GcmCryptoTransform"/> object.
	/// </summary>
	/// <param name="operation">Defines whether the transform encrypts or decrypts.</param>
	/// <param name="rgbKey">The secret key to use for the symmetric algorithm (cannot be <b>null</b>).</param>
	/// <param name="rgbIV">The initialization vector to use for the symmetric algorithm.</param>
	/// <param name="AuthenticationTagLength">Length of the authentication tag.</param>
	/// <param name="tag">The authentication tag passed to the message (may be <b>null</b>).</param>
	/// <param name="associatedData">The associated data passed to the message (may be <b>null</b>).</param>
	/// <returns>
	/// A symmetric transform object (based on <paramref name="operation"/> parameter)
	/// using the <paramref name="rgbKey"/> and <paramref name="rgbIV"/>.
	/// </returns>
	private GcmCryptoTransform CreateGcmTransform(BlockMode operation, byte[] rgbKey,
		byte[] rgbIV, int AuthenticationTagLength, byte[] tag, byte[] associatedData)
	{
		// The block size passed is always 16 bytes, whatever the descriptor's block length is.
		CipherOperationParams args = new CipherOperationParams(Provider.OpenNativeHandle(), operation, rgbKey, rgbKey.Length, rgbIV, 16);
		return new GcmCryptoTransform(new GcmCipherConfig(args, tag, AuthenticationTagLength, associatedData));
	}
}
