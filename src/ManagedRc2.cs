/*
 * Implements RC2 on top of the platform RC2 class. Sizes and legal tables come from that base,
 * while this class generates random keys and IVs, limits mode and padding, and builds a
 * BlockCipherTransform around an RC2KeySchedule for each encryptor or decryptor. Both factory
 * methods follow the same steps: take the size and mode fields, run
 * FeatureFlags2.CheckAndTransformKey on key and IV, settle the effective key size, then build the
 * schedule with it.
 */
using System.Security.Cryptography;

class ManagedRc2 : RC2 {
	#region Constructors

	public ManagedRc2() : this(false) { }
	internal ManagedRc2(bool isInAutoupdate) {
		if (isInAutoupdate || !FeatureFlags2.FipsOnly)
			return;
		throw new CryptographicException("Algorithm Rc2 (not FIPS-140 compatible) was blocked by user preferences.");
	}

	#endregion Constructors

	#region Methods

	public override void GenerateIV() {
		IVValue = FeatureFlags2.GetRandomBytes(BlockSizeValue >> 3);
	}

	public override void GenerateKey() {
		KeyValue = FeatureFlags2.GetRandomBytes(KeySizeValue >> 3);
	}

	#endregion Methods

	#region Properites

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

	#endregion Properites

	public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
		// The locals hold the instance's current key size, block size, mode and legal sizes, which
		// the ref key and IV check is run against.
		int localKeySize = this.KeySizeValue;
		int localBlockSize = this.BlockSizeValue;
		CipherMode mode = this.ModeValue;
		KeySizes[] legalSizes = this.LegalKeySizesValue;

		// check and transform key, IV and key lengths
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, localKeySize, localBlockSize, mode, legalSizes);

		// check for effective key length
		if (this.EffectiveKeySizeValue > this.KeySizeValue)
			throw new CryptographicException("The effective key size must be less than or equal to the key size and less than or equal to 1024.");
		// Zero means unset: it is replaced by KeySizeValue and kept on the instance, so with a
		// 128-bit key size this and every later call use an effective size of 128.
		if (this.EffectiveKeySizeValue == 0)
			this.EffectiveKeySizeValue = this.KeySizeValue;

		// The schedule receives the effective size, not the key length, so a 128-bit key with an
		// effective size of 40 hands 40 to RC2KeySchedule.
		return new BlockCipherTransform(new RC2KeySchedule(rgbKey, this.EffectiveKeySizeValue), rgbIV, this.ModeValue, this.PaddingValue, true);
	}

	public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
		int localKeySize = this.KeySizeValue;
		int localBlockSize = this.BlockSizeValue;
		CipherMode mode = this.ModeValue;
		KeySizes[] legalSizes = this.LegalKeySizesValue;

		// check and transform key, IV and key lengths
		FeatureFlags2.CheckAndTransformKey(ref rgbKey, ref rgbIV, localKeySize, localBlockSize, mode, legalSizes);

		// check for effective key length
		if (this.EffectiveKeySizeValue > this.KeySizeValue)
			throw new CryptographicException("The effective key size must be less than or equal to the key size and less than or equal to 1024.");
		if (this.EffectiveKeySizeValue == 0)
			this.EffectiveKeySizeValue = this.KeySizeValue;

		return new BlockCipherTransform(new RC2KeySchedule(rgbKey, this.EffectiveKeySizeValue), rgbIV, this.ModeValue, this.PaddingValue, false);
	}}
