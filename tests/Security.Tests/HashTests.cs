/*
 * Checks the library's hash and MAC code against fixed known-answer digests. Each test turns ASCII
 * text into bytes, runs it through a hash object and compares the lowercase hex of the result with
 * an expected string. The hash objects are BlockHashBase from Create, the static HashComputer2,
 * Crc32Hash, or a MAC built by MacDescriptor. Streaming objects are fed with HashCore2 and only
 * then read with HashFinal2.
 */
using System;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Xunit;

public class HashTests
{
	private static string Hex(byte[] data)
	{
		// BitConverter writes uppercase pairs joined by dashes, so the dashes are removed and the
		// text lowercased to match the expected literals. For example, {0xBA, 0x78} becomes
		// "BA-78" and then "ba78".
		return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
	}

	private static string Sha256(string text)
	{
		// A new hash object is made on each call, so no input carries over into the next digest.
		BlockHashBase hash = BlockHashBase.Create(HashingAlgorithmId.SHA256);
		byte[] data = Encoding.ASCII.GetBytes(text);
		hash.HashCore2(data, 0, data.Length);
		return Hex(hash.HashFinal2());
	}

	[Fact]
	public void Sha256_MatchesFips180Vectors()
	{
		Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Sha256("abc"));
		Assert.Equal("248d6a61d20638b8e5c026930c3e6039a33ce45964ff2167f6ecedd419db06c1",
			Sha256("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq"));
	}

	[Fact]
	public void Sha512_ManagedBlockHash_MatchesFips180Vectors()
	{
		// The second message spans two 128-byte blocks once padded, so the length field lands in
		// the second block.
		foreach (var v in new[] {
			new[] { "abc", "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f" },
			new[] { "abcdefghbcdefghicdefghijdefghijkefghijklfghijklmghijklmnhijklmnoijklmnopjklmnopqklmnopqrlmnopqrsmnopqrstnopqrstu",
				"8e959b75dae313da8cf4f72814fc143f8f7779c6eb9f7fa17299aeadb6889018501d289e4900f7e4331b99dec4b5433ac7d329eeb6dd26545e96e55b874be909" } })
		{
			BlockHashBase hash = BlockHashBase.Create(HashingAlgorithmId.SHA512);
			byte[] data = Encoding.ASCII.GetBytes(v[0]);
			// Fed in two pieces so the partial-block buffer is used.
			hash.HashCore2(data, 0, 1);
			// For "abc" the first call takes offset 0 and count 1, and this call takes offset 1
			// and count 2, so together they cover the whole message once.
			hash.HashCore2(data, 1, data.Length - 1);
			Assert.Equal(v[1], Hex(hash.HashFinal2()));
		}
	}

	[Fact]
	public void HashComputer_Md5Md4Sha1_MatchRfcVectors()
	{
		// On Mono MD5 and MD4 are served by the managed Md4Base cores, SHA-1 by the framework.
		byte[] abc = Encoding.ASCII.GetBytes("abc");
		byte[] digest = Encoding.ASCII.GetBytes("message digest");
		Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Hex(HashComputer2.ComputeHash(HashingAlgorithmId.MD5, abc)));
		Assert.Equal("f96b697d7cb7938d525a2f31aaf161d0", Hex(HashComputer2.ComputeHash(HashingAlgorithmId.MD5, digest)));
		Assert.Equal("a448017aaf21d8525fc10ae87aa6729d", Hex(HashComputer2.ComputeHash(HashingAlgorithmId.MD4, abc)));
		Assert.Equal("d9130a8164549fe818874806e1c7014b", Hex(HashComputer2.ComputeHash(HashingAlgorithmId.MD4, digest)));
		Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Hex(HashComputer2.ComputeHash(HashingAlgorithmId.SHA1, abc)));
	}

	[Fact]
	public void Crc32_MatchesCheckValue()
	{
		// The using block disposes the CRC object after its single ComputeHash call.
		using (var crc = new Crc32Hash())
			Assert.Equal("cbf43926", Hex(crc.ComputeHash(Encoding.ASCII.GetBytes("123456789"))));
	}

	[Fact]
	public void SshMac_HmacSha256_MatchesRfc4231AndTruncates()
	{
		// RFC 4231 test case 2, through the MAC descriptor the SSH transport uses.
		byte[] data = Encoding.ASCII.GetBytes("what do ya want for nothing?");
		var full = new MacDescriptor("hmac-sha2-256", HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 32, false);
		full.Key = Encoding.ASCII.GetBytes("Jefe");
		IHashAlgorithm mac = full.CreateHash();
		mac.HashCore2(data, 0, data.Length);
		Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", Hex(mac.HashFinal2()));

		// A truncated MAC sends the leading bytes of the same digest.
		var shortMac = new MacDescriptor("hmac-sha2-256-96", HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 12, false);
		shortMac.Key = Encoding.ASCII.GetBytes("Jefe");
		// Built with 12 where the full MAC had 32, it reports 12 × 8 = 96 bits and returns 24 hex
		// digits, the first 12 bytes of the full digest above.
		mac = shortMac.CreateHash();
		mac.HashCore2(data, 0, data.Length);
		Assert.Equal(96, mac.HashSize);
		Assert.Equal("5bdcc146bf60754e6a042426", Hex(mac.HashFinal2()));
	}
}
