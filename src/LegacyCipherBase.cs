/*
 * Presents a byte-oriented cipher through the SymmetricAlgorithm interface. Block size, IV, mode
 * and padding are pinned to 8 bits, a one-byte IV, OFB and None, and their setters accept only
 * those values. LegacyCipher builds an Rc4Transform from the key alone for both directions.
 */
using System.Security.Cryptography;

abstract class LegacyCipherBase : SymmetricAlgorithm {
	protected LegacyCipherBase() {
		KeySizeValue = 256;

		BlockSizeValue = 8;
		LegalBlockSizesValue = new KeySizes[] { new KeySizes(8, 8, 0) };
		// Legal keys run from 8 to 2048 bits in 8-bit steps, that is 1 to 256 bytes; the 256-bit
		// default makes GenerateKey return 32 bytes.
		LegalKeySizesValue = new KeySizes[] { new KeySizes(8, 2048, 8) };
	}

	public override int BlockSize {
		get {
			return 8;
		}
		set {
			if (value != 8 && value != 0) throw new CryptographicException("Unsupported operation.");
		}
	}

	public override byte[] IV {
		get {
			// A new one-byte array is returned on each read, so changes to it never reach the
			// instance; the setter likewise keeps nothing.
			return new byte[1];
		}
		set {
			if (value != null && value.Length > 1) throw new CryptographicException("Unsupported operation.");
		}
	}

	public override CipherMode Mode {
		get {
			return CipherMode.OFB;
		}
		set {
			if (value != CipherMode.OFB) throw new CryptographicException("Unsupported operation.");
		}
	}

	public override PaddingMode Padding {
		get {
			return PaddingMode.None;
		}
		set {
			if (value != PaddingMode.None) throw new CryptographicException("Unsupported operation.");
		}
	}

	public override void GenerateIV() {
	}

	public override void GenerateKey() {
		KeyValue = FeatureFlags2.GetRandomBytes(KeySizeValue >> 3);
	}

	public static LegacyCipherBase Create() {
		return new LegacyCipher();
	}
}

class LegacyCipher : LegacyCipherBase {
	public LegacyCipher() : this(false) { }
	internal LegacyCipher(bool isInAutoupdate) {
		if (isInAutoupdate || !FeatureFlags2.FipsOnly)
			return;
		throw new CryptographicException("Algorithm SymTripleDES (not FIPS-140 compatible) was blocked by user preferences.");
	}

	public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
		return new Rc4Transform(rgbKey);
	}

	public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
		// rgbIV is ignored, and rgbKey goes straight to the transform.
		return this.CreateDecryptor(rgbKey, rgbIV);
	}}
