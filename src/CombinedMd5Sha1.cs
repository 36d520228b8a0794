/*
 * Runs MD5 and SHA-1 side by side over the same input and returns their two digests joined in one
 * result. Each HashCore chunk goes to both inner algorithms, and HashFinal finishes both and
 * concatenates them.
 */
using System;
using System.Security.Cryptography;

class CombinedMd5Sha1 : HashAlgorithm {
	private HashAlgorithm md5Hash;
	private HashAlgorithm sha1Hash;

	public CombinedMd5Sha1() {
		// 288 bits = 36 bytes: 16 for MD5 followed by 20 for SHA-1.
		this.HashSizeValue = 288;
		this.md5Hash = HashComputer2.CreateSystemHashAlgorithm(
			Rebex.Security.Cryptography.HashingAlgorithmId.MD5,
			true);
		this.sha1Hash = HashComputer2.CreateSystemHashAlgorithm(
			Rebex.Security.Cryptography.HashingAlgorithmId.SHA1,
			false);
	}
	public static CombinedMd5Sha1 Create() {
		return new CombinedMd5Sha1();
	}

	public override void Initialize() {
		this.md5Hash.Initialize();
		this.sha1Hash.Initialize();
	}

	protected override void HashCore(byte[] array, int ibStart, int cbSize) {
		this.md5Hash.TransformBlock(array, ibStart, cbSize, array, ibStart);
		this.sha1Hash.TransformBlock(array, ibStart, cbSize, array, ibStart);
	}

	public HashAlgorithm Md5
	{
		get
		{
			return this.md5Hash;
		}
	}

	public HashAlgorithm Sha1
	{
		get
		{
			return this.sha1Hash;
		}
	}

	protected override byte[] HashFinal() {
		byte[] hash = new byte[36];
		// These zero-length final blocks only finish the inner hashes; the still-empty result
		// array serves as their input and is filled afterwards.
		this.md5Hash.TransformFinalBlock(hash, 0, 0);
		this.sha1Hash.TransformFinalBlock(hash, 0, 0);
		Array.Copy(this.md5Hash.Hash, 0, hash, 0, 16);
		Array.Copy(this.sha1Hash.Hash, 0, hash, 16, 20);
		return hash;
	}

	protected override void Dispose(bool disposing) {
		if (!disposing)
			return;

		this.md5Hash.Clear();
		this.sha1Hash.Clear();
	}}
