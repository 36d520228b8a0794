/*
 * Builds a SymmetricAlgorithm over BlowfishCipher with a 64-bit block. The abstract base fixes the
 * default sizes and the legal-size tables, and Create hands back the concrete Block64Cipher. That
 * subclass refuses construction when FeatureFlags2.FipsOnly is set and limits Mode and Padding. On
 * each CreateEncryptor or CreateDecryptor it passes key and IV through
 * FeatureFlags2.CheckAndTransformKey, then wraps a new BlowfishCipher in a BlockCipherTransform
 * whose last argument picks the direction.
 */
using System.Security.Cryptography;

abstract class Block64CipherBase : SymmetricAlgorithm {
	protected Block64CipherBase() {
		// Defaults are in bits: the 256-bit key makes GenerateKey return 32 random bytes, and the
		// 64-bit block makes GenerateIV return 8 (64 >> 3).
		KeySizeValue = 256;
		BlockSizeValue = 64;
		LegalKeySizesValue = BlowfishCipher.GetLegalKeySizes();
		LegalBlockSizesValue = BlowfishCipher.GetLegalBlockSizes();
	}

	public static Block64CipherBase Create() {
		return new Block64Cipher();
	}}

class Block64Cipher : Block64CipherBase {
	#region Constructors

	public Block64Cipher() : this(false) { }
	internal Block64Cipher(bool isInAutoupdate) {
		// The public constructor passes false, so outside the autoupdate path a FIPS-only setting
		// always ends in the exception below.
		if (isInAutoupdate || !FeatureFlags2.FipsOnly)
			return;
		throw new CryptographicException("Algorithm Cast-128 (not FIPS-140 compatible) was blocked by user preferences.");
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
			// Only CBC and ECB are accepted; any other mode throws and leaves ModeValue as it was.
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
 public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
		// Key and IV are passed by ref, so the arrays that reach BlowfishCipher and the transform
		// may be ones this call substituted for the caller's.
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, KeySizeValue, BlockSizeValue, ModeValue, LegalKeySizesValue);
		return new BlockCipherTransform(new BlowfishCipher(rgbKey), rgbIV, ModeValue, PaddingValue, true);
	}

	public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, KeySizeValue, BlockSizeValue, ModeValue, LegalKeySizesValue);
		return new BlockCipherTransform(new BlowfishCipher(rgbKey), rgbIV, ModeValue, PaddingValue, false);
	}}
