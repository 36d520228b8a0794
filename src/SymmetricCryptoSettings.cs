/*
 * Holds the settings of one symmetric cipher (algorithm family, key and block sizes in bits, mode,
 * padding, key and IV) and turns them into .NET SymmetricAlgorithm providers or ICryptoTransform
 * objects. Instances come from the enum constructor, which also reads the managed flag, from the
 * name constructor, or from CreateFromName. The key and IV are then set or generated, and the size
 * setters check ranges. CreateEncryptor and CreateDecryptor try a descriptor-based AES path first.
 * Otherwise they go through CreateValidatedAlgorithm, which checks key, mode and IV before
 * CreateAlgorithmInstance picks a platform or fallback provider and copies the settings into it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Symmetric key encryption/decryption algorithm.
/// </summary>
internal class SymmetricCryptoSettings : IDisposable
{
	/// <summary>
	/// Bit 16 marks a request for a managed implementation. The constructor and IsSupported mask it
	/// off with 0xffff, which leaves the algorithm id in the low 16 bits.
	/// </summary>
	internal const int ManagedFlag = 65536; // 1 << 16

	// IV
	private byte[] iv;

	// decryption/encryption key
	private byte[] key;

	// block size in bits
	private int blockSize;

	// key size in bits
	private int keySize;

	// cipher mode
	private CipherMode mode;

	// padding mode
	private PaddingMode padding;

	// effective key size in bits (used for RC2 only, otherwise 0)
	private int effectiveKeySize;

	// symmetric algorithm family
	private readonly SymmetricKeyAlgorithmId algorithm;

	// managed implementation requested
	private readonly bool forceManaged;

	/// <summary>
	/// Symmetric algorithm family.
	/// </summary>
	public SymmetricKeyAlgorithmId AlgorithmId { get { return this.algorithm; } }

	/// <summary>
	/// Block size in bits.
	/// </summary>
	public int BlockSize
	{
		get
		{
			return this.blockSize;
		}

		set
		{
			// Accepts 8 to 1024 bits in whole bytes; for example, 100 fails because 100 & 7 is 4.
			if (value < 8 || value > 1024 || ((value & 7) != 0))
				throw new ArgumentException("Invalid block size.", "value");

			this.blockSize = value;
		}
	}

	/// <summary>
	/// Key size in bits.
	/// </summary>
	public int KeySize
	{
		get
		{
			return this.keySize;
		}

		set
		{
			if (value < 8 || value > 1024 || ((value & 7) != 0))
				throw new ArgumentException("Invalid key size.", "value");

			// Once a key is stored, only its own length is accepted: with a 16-byte key only 128
			// passes, so change the size before setting or generating a key.
			if (key != null && 8 * key.Length != value)
				throw new CryptographicException("The key has been already set.");

			this.keySize = value;
		}
	}

	/// <summary>
	/// Effective key size in bits.
	/// </summary>
	public int EffectiveKeySize
	{
		get
		{
			return this.effectiveKeySize;
		}

		set
		{
			// Unlike the other sizes, 0 is allowed here, and CreateAlgorithmInstance treats 0 as
			// no separate ArcTwo effective size.
			if (value < 0 || value > 1024 || ((value & 7) != 0))
				throw new ArgumentException("Invalid effective key size.", "value");

			this.effectiveKeySize = value;
		}
	}

	/// <summary>
	/// Padding mode. <c>PaddingMode.PKCS7</c> is default.
	/// </summary>
	public PaddingMode Padding
	{
		get
		{
			return this.padding;
		}

		set
		{
			switch (value)
			{
				case PaddingMode.None:
				case PaddingMode.PKCS7:
				case PaddingMode.Zeros:
					this.padding = value;
					break;
				default:
					throw ExceptionFactory.ArgumentOutOfRange("value", value, ".\r\nOnly PaddingMode.None, Pkcs7 or Zeros");
			}
		}
	}

	/// <summary>
	/// Cipher block mode. <c>CipherMode.CBC</c> is default.
	/// </summary>
	public CipherMode Mode
	{
		get
		{
			return this.mode;
		}

		set
		{
			switch (value)
			{
				case CipherMode.CBC:
				case CipherMode.CFB:
				case CipherMode.CTS:
				case CipherMode.ECB:
				case CipherMode.OFB:
					this.mode = value;
					break;
				default:
					throw ExceptionFactory.ArgumentOutOfRange("value", value, ".\r\nOnly CipherMode.CBC, CFB, CTS, ECB or OFB");
			}
		}
	}

	internal string DisplayName
	{
		get
		{
			// Only AES in CBC mode has a name, built from KeySize, so a 256-bit key gives
			// "aes256-cbc"; every other combination throws.
			switch (this.Mode)
			{
				case CipherMode.CBC:
					if (AlgorithmId == SymmetricKeyAlgorithmId.AES) return "aes" + this.KeySize + "-cbc";
					throw new NotSupportedException(StringLookup.GetString(81636));
				default:
					throw new NotSupportedException(StringLookup.GetString(81608));
			}
		}
	}

	internal static SymmetricCryptoSettings CreateFromName(string cipherName)
	{
		// One name looked up from the string table maps to null instead of a settings object, so
		// callers must handle a null result.
		if (cipherName != null && cipherName == StringLookup.GetString(27622))
			return null;

		switch (cipherName)
		{
			// Every supported name yields CBC with no padding, so callers must supply whole
			// blocks.
			case "3des-cbc":
				// Triple DES with outer CBC
				SymmetricCryptoSettings tdesCbc;
				tdesCbc = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.TripleDES);
				tdesCbc.KeySize = 192;
				tdesCbc.Padding = PaddingMode.None;
				tdesCbc.Mode = CipherMode.CBC;
				return tdesCbc;

			case "aes128-cbc":
			case "aes128-ctr":
				// AES with a 128-bit key
				SymmetricCryptoSettings aes128;
				aes128 = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.AES);
				aes128.KeySize = 128;
				aes128.Padding = PaddingMode.None;
				aes128.Mode = CipherMode.CBC;
				return aes128;

			case "aes256-cbc":
			case "aes256-ctr":
				// AES with a 256-bit key
				SymmetricCryptoSettings aes256;
				aes256 = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.AES);
				aes256.KeySize = 256;
				aes256.Padding = PaddingMode.None;
				aes256.Mode = CipherMode.CBC;
				return aes256;

			default:
				throw new CryptographicException("Algorithm '" + cipherName + "' is not supported.");
		}
	}

	public byte[] GetIv() { return this.iv; }
	public byte[] GetKey() { return this.key; }

	/// <summary>
	/// Byte counts come from the current sizes, so KeySize 256 draws 32 bytes and BlockSize 128
	/// draws 16; set the sizes first.
	/// </summary>
	public void GenerateKey(DeriveBytes db)
	{
		this.key = db.GetBytes(this.KeySize / 8);
	}
	public void GenerateIv(DeriveBytes db)
	{
		this.iv = db.GetBytes(this.BlockSize / 8);
	}
	public void GenerateRandomKey()
	{
		this.key = FeatureFlags2.GetRandomBytes(this.KeySize / 8);
	}
	public void GenerateRandomIv()
	{
		this.iv = FeatureFlags2.GetRandomBytes(this.BlockSize / 8);
	}

	public void SetKey(byte[] key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		if (key.Length < 1 || key.Length > 128)
			throw new ArgumentException("Invalid key size.", "key");

		// The key is copied and keySize is set directly, which bypasses the KeySize setter's check
		// against the old key; a 24-byte key gives 192 bits.
		this.key = (byte[])key.Clone();
		this.keySize = key.Length * 8;
	}

	public void SetIv(byte[] iv)
	{
		// Stores the caller's array itself rather than a copy, unlike SetKey, so later changes to
		// that array show up here.
		this.iv = iv;
	}

	public ICryptoTransform CreateEncryptor()
	{
		return CreateBouncyCipher(true);
	}

	public ICryptoTransform CreateDecryptor()
	{
		return CreateBouncyCipher(false);
	}

	private ICryptoTransform CreateBouncyCipher(bool forEncryption)
	{

		switch (this.AlgorithmId)
		{
			case SymmetricKeyAlgorithmId.AES:
				// The descriptor path is taken only for AES with a 128-bit block and no padding.
				// Otherwise, or when no descriptor is created, control falls through to the
				// provider path.
				if (FeatureFlags2.IsCngAvailable && this.BlockSize == 128 && this.padding == PaddingMode.None)
				{
					SymmetricAlgorithmDescriptor config = SymmetricAlgorithmDescriptor.CreateWithProviderMode(AlgorithmName.BaseTwelve, this.mode);
					if (config != null)
					{
						ISymmetricAlgorithm impl = config.CreateTransform();
						// Key and IV are passed by reference, so the fields keep whatever
						// CheckAndTransformKey leaves in them, and later calls use those values.
						FeatureFlags2.CheckAndTransformKey(ref this.key, ref this.iv, this.keySize, this.blockSize, this.mode, impl.LegalKeySizes);
						if (forEncryption)
							return impl.CreateEncryptor(this.key, this.iv);
						return impl.CreateDecryptor(this.key, this.iv);
					}
				}
				break;
		}

		// The provider serves only to build the transform; the finally block disposes it after the
		// encryptor or decryptor has been obtained.
		var native = CreateValidatedAlgorithm();
		try
		{
			return (forEncryption) ? native.CreateEncryptor() : native.CreateDecryptor();
		}
		finally
		{
			if (native != null)
				((IDisposable)native).Dispose();
		}
	}

	private void PrepareForUsage()
	{
		// Checks run in a fixed order: the key comes first, then ArcFour returns early because it
		// is processed byte by byte and gets no IV check.
		if (key == null)
			throw new CryptographicException("Cipher key not provided.");


		if (AlgorithmId == SymmetricKeyAlgorithmId.ArcFour)
			return;

		bool ivRequired;
		// Only CBC and ECB pass here, even though the Mode setter also accepts CFB, CTS and OFB.
		switch (Mode)
		{
			case CipherMode.CBC:
				ivRequired = true;
				break;

			case CipherMode.ECB:
				ivRequired = false;
				break;

			default:
				throw new CryptographicException("Unsupported cipher mode for given key and IV.");
		}

		if (ivRequired)
		{
			if (iv == null)
				throw new CryptographicException("Decryption IV has not been provided.");

			// The IV must fill exactly one block, so AES with a 128-bit block needs 16 bytes; ECB
			// instead rejects any IV.
			if (iv.Length * 8 != BlockSize)
				throw new CryptographicException("Decryption IV length does not match.");
		}
		else if (iv != null)
			throw new CryptographicException("Decryption IV does not apply.");

	}

	internal SymmetricAlgorithm CreateValidatedAlgorithm()
	{
		PrepareForUsage();
		return this.CreateAlgorithmInstance();
	}

	/// <summary>
	/// Creates a provider for the algorithm and imports the settings, key and IV.
	/// </summary>
	/// <returns>A new provider instance.</returns>
	public SymmetricAlgorithm CreateAlgorithmInstance()
	{
		SymmetricAlgorithm provider = null;

		// Platform providers are tried first: AES unless AES is restricted, and TripleDES always.
		// Every other family leaves provider null here.
		switch (this.algorithm)
		{
			case SymmetricKeyAlgorithmId.AES:
				if (!FeatureFlags2.IsAesRestricted)
				{
					provider = new AesCryptoServiceProvider();
				}
				break;

			case SymmetricKeyAlgorithmId.TripleDES:
				provider = new TripleDESCryptoServiceProvider();
				break;
		}

		if (provider == null)
		{
			// When only FIPS algorithms are allowed and no managed implementation was requested,
			// the fallback providers are refused with an error.
			if (FeatureFlags2.FipsOnly && !this.forceManaged)
			{
				if (this.algorithm == SymmetricKeyAlgorithmId.AES)
					throw new CryptographicException(StringLookup.GetString(81804));
				throw new CryptographicException(StringLookup.GetString(78885) + AlgorithmNames.GetDisplayName(this.algorithm) + StringLookup.GetString(79065));
			}

			switch (this.algorithm)
			{
				case SymmetricKeyAlgorithmId.AES:
					provider = new RijndaelManaged();
					break;

				case SymmetricKeyAlgorithmId.Twofish:
					provider = new LargeBlockCipher(this.forceManaged);
					break;

				case SymmetricKeyAlgorithmId.ArcTwo:
					RC2 rc2;
					// The platform RC2 is used only when the effective size is 0 or equals the key
					// size and DES/RC2 are not restricted. For example, keySize 128 with
					// effectiveKeySize 40 goes to ManagedRc2.
					if ((this.effectiveKeySize == 0 || this.effectiveKeySize == this.keySize) && !FeatureFlags2.IsDesRc2Restricted)
					{
						rc2 = RC2.Create();
					}
					else
					{
						rc2 = new ManagedRc2(this.forceManaged);
						rc2.EffectiveKeySize = this.effectiveKeySize;
					}
					provider = rc2;
					break;

				case SymmetricKeyAlgorithmId.ArcFour:
					provider = new LegacyCipher(this.forceManaged);
					break;

				case SymmetricKeyAlgorithmId.Blowfish:
					provider = new Block64Cipher(this.forceManaged);
					break;

				case SymmetricKeyAlgorithmId.DES:
					provider = DES.Create();
					break;
			}

			if (provider == null)
				throw new CryptographicException("Unspecified cryptograpy error.");
		}

		// setup provider

		provider.BlockSize = this.blockSize;
		// Sizes are set before Key and IV because assigning KeySize on a .NET SymmetricAlgorithm
		// discards any key it already holds.
		provider.KeySize = this.keySize;
		// ArcFour is given neither mode nor padding; every other family is.
		if (this.algorithm != SymmetricKeyAlgorithmId.ArcFour)
		{
			provider.Mode = this.mode;
			provider.Padding = this.padding;
		}

		// Key and IV are copied only when present, so a provider made by CreateAlgorithmInstance
		// alone may still lack them.
		if (this.key != null)
			provider.Key = this.key;

		if (this.iv != null)
			provider.IV = this.iv;

		return provider;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Initializes a new instance of the SymmetricCryptoSettings class using the specified algorithm.
	/// </summary>
	/// <param name="algorithm">Symmetric algorithm.</param>
	public SymmetricCryptoSettings(SymmetricKeyAlgorithmId algorithm)
	{
		// parse extension flags
		forceManaged = (algorithm & (SymmetricKeyAlgorithmId)ManagedFlag) != 0;
		// Masking with 0xffff strips the managed flag: an AES id with ManagedFlag added gives
		// forceManaged true and algorithm AES.
		int convertedAlgorithm = (int)algorithm & 0xffff;

		this.algorithm = (SymmetricKeyAlgorithmId) convertedAlgorithm;

		// Every family defaults to CBC and PKCS7 padding, while the sizes below differ per family;
		// for example, TripleDES gets a 192-bit key and a 64-bit block.
		mode = CipherMode.CBC;
		padding = PaddingMode.PKCS7;

		switch (this.algorithm)
		{
			case SymmetricKeyAlgorithmId.AES:
				keySize = 256;
				blockSize = 128; // AES is always 128bit
				break;

			case SymmetricKeyAlgorithmId.TripleDES:
				keySize = 192;
				blockSize = 64;
				break;

			case SymmetricKeyAlgorithmId.Twofish:
				keySize = 192;
				blockSize = 128;
				break;

			case SymmetricKeyAlgorithmId.DES:
				keySize = 64; // by definition
				blockSize = 64; // by definition
				break;

			case SymmetricKeyAlgorithmId.ArcTwo:
				keySize = 128;
				blockSize = 64; // by definition
				break;

			case SymmetricKeyAlgorithmId.ArcFour:
				keySize = 128;
				blockSize = 8; // stream cipher, processed byte by byte
				break;

			case SymmetricKeyAlgorithmId.Blowfish:
				keySize = 256;
				blockSize = 64;
				break;

			default:
				throw new CryptographicException(StringLookup.GetString(83242));
		}
	}

	/// <summary>
	/// Initializes a new instance of the SymmetricCryptoSettings class using an algorithm name.
	/// </summary>
	/// <param name="name">Algorithm name.</param>
	internal SymmetricCryptoSettings(string name)
	{
		if (name == null)
			throw new ArgumentNullException("name");

		// Names are upper-cased with the invariant culture before being compared with looked-up
		// string-table entries, so the match ignores case.
		string normalizedName = name.ToUpper(CultureInfo.InvariantCulture);

		if (IsAnyOf(normalizedName, 11677, 79960, 11692))
		{
			this.algorithm = SymmetricKeyAlgorithmId.TripleDES;
			this.keySize = 192;
			this.blockSize = 64;
		}
		else if (IsAnyOf(normalizedName, 11672, 11861))
		{
			this.algorithm = SymmetricKeyAlgorithmId.DES;
			this.keySize = 64;
			this.blockSize = 64;
		}
		else if (IsAnyOf(normalizedName, 82011, 79950, 82285))
		{
			this.algorithm = SymmetricKeyAlgorithmId.AES;
			this.keySize = 128;
			this.blockSize = 128;
		}
		else if (IsAnyOf(normalizedName, 79943, 82198))
		{
			this.algorithm = SymmetricKeyAlgorithmId.AES;
			this.keySize = 192;
			this.blockSize = 128;
		}
		else if (IsAnyOf(normalizedName, 79936, 82238))
		{
			this.algorithm = SymmetricKeyAlgorithmId.AES;
			this.keySize = 256;
			this.blockSize = 128;
		}
		else if (IsAnyOf(normalizedName, 11668, 11844))
		{
			this.algorithm = SymmetricKeyAlgorithmId.ArcTwo;
			this.keySize = 128;
			this.blockSize = 64;
		}
		else
		{
			throw new CryptographicException("Unsupported symmetric algorithm '" + normalizedName + "'.");
		}

		// This constructor never sets forceManaged, and effectiveKeySize stays 0.
		this.mode = CipherMode.CBC;
		this.padding = PaddingMode.PKCS7;
	}

	private static bool IsAnyOf(string value, params int[] stringIds)
	{
		foreach (int stringId in stringIds)
		{
			// Uses ordinal string equality. The first match returns true, and an empty id list
			// gives false.
			if (value == StringLookup.GetString(stringId))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Checks whether the specified algorithm can be used on this platform.
	/// </summary>
	/// <param name="algorithm">Symmetric algorithm to test, optionally combined with the managed flag.</param>
	/// <returns><c>true</c> if the algorithm is supported; otherwise <c>false</c>.</returns>
	public static bool IsSupported(SymmetricKeyAlgorithmId algorithm)
	{
		// Uses the same flag layout as the constructor: bit 16 requests managed code, and the low
		// 16 bits hold the family.
		bool managed = (algorithm & (SymmetricKeyAlgorithmId)ManagedFlag) != 0;

		int convertedAlgorithm = (int)algorithm & 0xFFFF;
		algorithm = (SymmetricKeyAlgorithmId)convertedAlgorithm;

		// Unless FIPS-only mode is on without a managed request, AES, Twofish, ArcTwo, ArcFour and
		// Blowfish are supported, and DES is supported unless restricted.
		if (!FeatureFlags2.FipsOnly || managed)
		{
			switch (algorithm)
			{
				case SymmetricKeyAlgorithmId.DES:
					return !FeatureFlags2.IsDesRc2Restricted;

				case SymmetricKeyAlgorithmId.AES:
				case SymmetricKeyAlgorithmId.Twofish:
				case SymmetricKeyAlgorithmId.ArcTwo:
				case SymmetricKeyAlgorithmId.ArcFour:
				case SymmetricKeyAlgorithmId.Blowfish:
					return true;
			}
		}

		// TripleDES reaches this switch on either path and is always supported. In FIPS-only mode
		// AES depends on the AES restriction, and everything else is unsupported.
		switch (algorithm)
		{
			case SymmetricKeyAlgorithmId.TripleDES:
				return true;

			case SymmetricKeyAlgorithmId.AES:
				return !FeatureFlags2.IsAesRestricted;

			default:
				return false;
		}
	}
}
