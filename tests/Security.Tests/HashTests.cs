using System;
using System.Text;
using Rebex.Security.Cryptography;
using Xunit;

public class HashTests
{
	private static string Sha256(string text)
	{
		BlockHashBase hash = BlockHashBase.Create(HashingAlgorithmId.SHA256);
		byte[] data = Encoding.ASCII.GetBytes(text);
		hash.HashCore2(data, 0, data.Length);
		return BitConverter.ToString(hash.HashFinal2()).Replace("-", "").ToLowerInvariant();
	}

	[Fact]
	public void Sha256_MatchesFips180Vectors()
	{
		Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Sha256("abc"));
		Assert.Equal("248d6a61d20638b8e5c026930c3e6039a33ce45964ff2167f6ecedd419db06c1",
			Sha256("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq"));
	}
}
