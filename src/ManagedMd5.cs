/*
 * Exposes a Md5Transform core as a System.Security.Cryptography.MD5, forwarding Initialize,
 * HashCore and HashFinal to its Reset, HashCore2 and HashFinal2. Construction throws under
 * FeatureFlags2.FipsOnly unless it is made for autoupdate.
 */
using System.Security.Cryptography;

class ManagedMd5 : MD5 {private readonly Md4Base core;
	internal IHashAlgorithm GetCore() { return core; }

	public ManagedMd5() : this(false) { }
	internal ManagedMd5(bool isInAutoupdate) {
		if (!isInAutoupdate && FeatureFlags2.FipsOnly)
			throw new CryptographicException("Algorithm MD5 (not FIPS-140 compatible) was blocked by user preferences.");

		HashSizeValue = 128;
		core = new Md5Transform();
	}

	public override void Initialize() {
		core.Reset();
	}

	protected override void HashCore(byte[] buffer, int offset, int count) {
		core.HashCore2(buffer, offset, count);
	}

	protected override byte[] HashFinal() {
		return HashValue = core.HashFinal2();
	}}
