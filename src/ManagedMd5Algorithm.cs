/*
 * Wraps an Md4Implementation core as a HashAlgorithm with a 128-bit hash, forwarding Initialize,
 * HashCore and HashFinal to Reset, HashCore2 and HashFinal2 and storing the digest in HashValue.
 * The FIPS check runs before the core exists, so a blocked instance never gets one.
 */
using System.Security.Cryptography;

class ManagedMd5Algorithm : HashAlgorithm {private readonly Md4Base core;
	internal IHashAlgorithm GetCore() { return core; }

	public ManagedMd5Algorithm() : this(false) { }
	internal ManagedMd5Algorithm(bool isInAutoupdate) {
		if (!isInAutoupdate && FeatureFlags2.FipsOnly)
			throw new CryptographicException("Algorithm MD5 (not FIPS-140 compatible) was blocked by user preferences.");

		this.HashSizeValue = 128;
		this.core = new Md4Implementation();
	}
	public override void Initialize() {
		this.core.Reset();
	}
	protected override void HashCore(byte[] buffer, int offset, int count) {
		this.core.HashCore2(buffer, offset, count);
	}
	protected override byte[] HashFinal() {
		return this.HashValue = this.core.HashFinal2();
	}}
