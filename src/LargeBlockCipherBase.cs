/*
 * Builds a SymmetricAlgorithm over Cipher128Key with a 128-bit block and a 192-bit default key.
 * The abstract base takes its legal tables from Cipher128Key, and Create returns LargeBlockCipher.
 * That subclass blocks construction under FeatureFlags2.FipsOnly and accepts only CBC or ECB, with
 * None, PKCS7 or Zeros padding. For each encryptor or decryptor it runs key and IV through
 * FeatureFlags2.CheckAndTransformKey and then builds a fresh Cipher128Key inside a
 * BlockCipherTransform.
 */
using System.Security.Cryptography;

abstract class LargeBlockCipherBase : SymmetricAlgorithm {
	#region Constructors
	protected LargeBlockCipherBase() {
		// With these defaults GenerateKey yields 192 >> 3 = 24 bytes and GenerateIV yields 128 >>
		// 3 = 16 bytes.
		KeySizeValue = 192;
		BlockSizeValue = 128;
		LegalKeySizesValue = Cipher128Key.GetLegalKeySizes();
		LegalBlockSizesValue = Cipher128Key.GetLegalBlockSizes();
	}
	#endregion

	#region Factory

	public static LargeBlockCipherBase Create() {
		return new LargeBlockCipher();
	}
	#endregion
}

class LargeBlockCipher : LargeBlockCipherBase {
	#region Constructors

	public LargeBlockCipher() : this(false) { }
	internal LargeBlockCipher(bool isInAutoupdate) {
		// The false passed by the public constructor means any FIPS-only setting throws unless the
		// autoupdate path asked for this instance.
		if (isInAutoupdate || !FeatureFlags2.FipsOnly)
			return;
		throw new CryptographicException("Algorithm Aes3 (not FIPS-140 compatible) was blocked by user preferences.");
	}

	#endregion

	#region Methods

	public override void GenerateIV() {
		IVValue = FeatureFlags2.GetRandomBytes(BlockSizeValue >> 3);
	}

	public override void GenerateKey() {
		KeyValue = FeatureFlags2.GetRandomBytes(KeySizeValue >> 3);
	}

	#endregion

	#region Properties

	public override CipherMode Mode {
		get {
			return ModeValue;
		}
		set {
			switch (value) {
				case CipherMode.CBC:
				case CipherMode.ECB:
					ModeValue = value;
					break;
				default:
					throw new CryptographicException(StringUtilities.Format("Unknown cipher mode: {0}", new object[] { value }));
			}
		}
	}

	public override PaddingMode Padding {
		get {
			return PaddingValue;
		}
		set {
			switch (value) {
				case PaddingMode.None:
				case PaddingMode.PKCS7:
				case PaddingMode.Zeros:
					PaddingValue = value;
					break;
				default:
					throw new CryptographicException(StringUtilities.Format("Unknown padding mode: {0}", new object[] { value }));
			}
		}
	}

	#endregion
 /// <summary>
 /// A new Cipher128Key is built on every call, so each transform gets its own key object.
 /// </summary>
 public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, KeySizeValue, BlockSizeValue, ModeValue, LegalKeySizesValue);
		return new BlockCipherTransform(new Cipher128Key(rgbKey), rgbIV, ModeValue, PaddingValue, true);
	}

	public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, KeySizeValue, BlockSizeValue, ModeValue, LegalKeySizesValue);
		return new BlockCipherTransform(new Cipher128Key(rgbKey), rgbIV, ModeValue, PaddingValue, false);
	}}
