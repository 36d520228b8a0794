using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Rebex.IO.Compression;
using Rebex.Security.Cryptography;
using Xunit;

public class PrimitivesTests
{
	private static string Hex(byte[] data)
	{
		return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
	}

	private static byte[] Bytes(string hex)
	{
		byte[] result = new byte[hex.Length / 2];
		for (int i = 0; i < result.Length; i++)
			result[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
		return result;
	}

	private static byte[] Sample()
	{
		var text = new StringBuilder();
		for (int i = 0; i < 400; i++)
			text.Append("line ").Append(i % 37).Append(" of the sample, ").Append(i * 7919 % 1000).Append('\n');
		return Encoding.ASCII.GetBytes(text.ToString());
	}

	// Drives a compressor or decompressor the way the SSH compression filter does: set the input,
	// then pull output until the stage asks for more input or ends.
	private static byte[] Run(IStreamReader stage, byte[] input, ReadOptions options)
	{
		var output = new MemoryStream();
		byte[] buffer = new byte[1000];
		stage.SetInput(input, 0, input.Length, options);
		while (stage.State == CompressionState.HasOutput)
		{
			int n = stage.Deflate(buffer, 0, buffer.Length);
			output.Write(buffer, 0, n);
		}
		return output.ToArray();
	}

	// Builds a cipher transform the way CipherDescriptor.CreateTransform does for SSH.
	private static ICryptoTransform Cipher(SymmetricKeyAlgorithmId algorithm, int blockBytes, bool counter, byte[] key, byte[] iv, bool encrypt)
	{
		var settings = new SymmetricCryptoSettings(algorithm);
		settings.Padding = PaddingMode.None;
		settings.Mode = (counter || algorithm == SymmetricKeyAlgorithmId.ArcFour) ? CipherMode.ECB : CipherMode.CBC;
		settings.BlockSize = blockBytes * 8;
		settings.SetKey(key);
		if (counter)
			return new BufferedKeystreamTransform(settings.CreateEncryptor(), iv);
		if (algorithm != SymmetricKeyAlgorithmId.ArcFour)
			settings.SetIv(iv);
		return encrypt ? settings.CreateEncryptor() : settings.CreateDecryptor();
	}

	private static string Transform(ICryptoTransform transform, byte[] data)
	{
		byte[] output = new byte[data.Length];
		transform.TransformBlock(data, 0, data.Length, output, 0);
		return Hex(output);
	}

	[Fact]
	public void Deflate_SshFlushedPacketsInflateBack()
	{
		byte[] data = Sample();
		var compressor = new DeflateCompressor(6);
		var inflater = new Inflater();
		// Two packets, each sync-flushed, through one continuous compressor and inflater.
		byte[] first = Run(compressor, Slice(data, 0, 5000), ReadOptions.SyncFlush);
		byte[] second = Run(compressor, Slice(data, 5000, data.Length - 5000), ReadOptions.SyncFlush);
		Assert.True(first.Length + second.Length < data.Length / 2);
		byte[] back1 = Run(inflater, first, ReadOptions.None);
		byte[] back2 = Run(inflater, second, ReadOptions.None);
		Assert.Equal(data, Concat(back1, back2));
	}

	private static byte[] Slice(byte[] data, int offset, int count)
	{
		byte[] result = new byte[count];
		Array.Copy(data, offset, result, 0, count);
		return result;
	}

	private static byte[] Concat(byte[] a, byte[] b)
	{
		byte[] result = new byte[a.Length + b.Length];
		a.CopyTo(result, 0);
		b.CopyTo(result, a.Length);
		return result;
	}

	[Fact]
	public void Inflater_ReadsFrameworkDeflateAndRefusesCorruptStreams()
	{
		byte[] data = Sample();
		var packed = new MemoryStream();
		using (var deflate = new DeflateStream(packed, System.IO.Compression.CompressionMode.Compress, true))
			deflate.Write(data, 0, data.Length);
		byte[] back = Run(new Inflater(), packed.ToArray(), ReadOptions.None);
		Assert.Equal(data, back);

		// Block type 3 is reserved; a stored block whose length complement is wrong is corrupt.
		Assert.Throws<InvalidCompressedDataException>(() => Run(new Inflater(), new byte[] { 0x07, 0, 0, 0 }, ReadOptions.None));
		Assert.Throws<InvalidCompressedDataException>(() => Run(new Inflater(), new byte[] { 0x01, 0x05, 0x00, 0x00, 0x00, 1, 2, 3, 4, 5 }, ReadOptions.None));
	}

	[Fact]
	public void Zlib_RoundTripsAndChecksAdler32()
	{
		byte[] data = Sample();
		byte[] packed = Run(new ZlibCompressor(), data, ReadOptions.Finish);
		Assert.Equal(data, Run(new ZlibDecompressor(), packed, ReadOptions.None));

		// A damaged Adler-32 trailer is refused.
		packed[packed.Length - 1] ^= 1;
		Assert.Throws<InvalidCompressedDataException>(() => Run(new ZlibDecompressor(), packed, ReadOptions.None));
	}

	[Fact]
	public void Gzip_OutputReadsInFrameworkAndBack()
	{
		byte[] data = Sample();
		byte[] packed = Run(new GzipCompressor(), data, ReadOptions.Finish);
		var unpacked = new MemoryStream();
		using (var gzip = new GZipStream(new MemoryStream(packed), System.IO.Compression.CompressionMode.Decompress))
			gzip.CopyTo(unpacked);
		Assert.Equal(data, unpacked.ToArray());
		Assert.Equal(data, Run(new GzipDecompressor(), packed, ReadOptions.None));

		// A damaged CRC-32 in the trailer is refused.
		packed[packed.Length - 8] ^= 1;
		Assert.Throws<InvalidCompressedDataException>(() => Run(new GzipDecompressor(), packed, ReadOptions.None));
	}

	[Fact]
	public void CbcCiphers_MatchPublishedVectors()
	{
		// NIST SP 800-38A F.2.1 / F.2.2 (AES-128-CBC), both ways.
		byte[] key = Bytes("2b7e151628aed2a6abf7158809cf4f3c");
		byte[] iv = Bytes("000102030405060708090a0b0c0d0e0f");
		const string plain = "6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51";
		const string cipher = "7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2";
		Assert.Equal(cipher, Transform(Cipher(SymmetricKeyAlgorithmId.AES, 16, false, key, iv, true), Bytes(plain)));
		Assert.Equal(plain, Transform(Cipher(SymmetricKeyAlgorithmId.AES, 16, false, key, iv, false), Bytes(cipher)));

		// Twofish ECB table, 256-bit zero key and zero block (CBC with a zero IV gives the same block).
		Assert.Equal("57ff739d4dc92c1bd7fc01700cc8216f",
			Transform(Cipher(SymmetricKeyAlgorithmId.Twofish, 16, false, new byte[32], new byte[16], true), new byte[16]));

		// NIST SP 800-67 example, first block of "The qufck brown fox jump".
		Assert.Equal("a826fd8ce53b855f", Transform(Cipher(SymmetricKeyAlgorithmId.TripleDES, 8, false,
			Bytes("0123456789abcdef23456789abcdef01456789abcdef0123"), new byte[8], true), Encoding.ASCII.GetBytes("The qufc")));
	}

	[Fact]
	public void CounterModeCiphers_MatchPublishedVectors()
	{
		// NIST SP 800-38A F.5.1: two blocks, so the counter must step between them.
		Assert.Equal("874d6191b620e3261bef6864990db6ce9806f66b7970fdff8617187bb9fffdff",
			Transform(Cipher(SymmetricKeyAlgorithmId.AES, 16, true, Bytes("2b7e151628aed2a6abf7158809cf4f3c"), Bytes("f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff"), true),
				Bytes("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51")));

		// Blowfish (Schneier's 128-bit key vector): a zero block XORed with E(counter).
		Assert.Equal("93142887ee3be15c", Transform(Cipher(SymmetricKeyAlgorithmId.Blowfish, 8, true,
			Bytes("f0e1d2c3b4a5968778695a4b3c2d1e0f"), Bytes("fedcba9876543210"), true), new byte[8]));
	}

	[Fact]
	public void ArcFour_MatchesRfc6229()
	{
		Assert.Equal("9ac7cc9a609d1ef7b2932899cde41b97",
			Transform(Cipher(SymmetricKeyAlgorithmId.ArcFour, 1, false, Bytes("0102030405060708090a0b0c0d0e0f10"), null, true), new byte[16]));
	}

	[Fact]
	public void ChaCha20Poly1305_MatchesRfc8439AsSshUsesIt()
	{
		// 2.4.2: encryption starting at block counter 1.
		byte[] key = new byte[32];
		for (int i = 0; i < 32; i++)
			key[i] = (byte)i;
		byte[] plain = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
		Assert.Equal("6e2e359a2568f98041ba0728dd0d6981e97e7aec1d4360c20a27afccfd9fae0bf91b65c5524733ab8f593dabcd62b3571639d624e65152ab8f530c359f0861d807ca0dbf500d6a6156a38e088a22b65e52bc514d16ccf806818ce91ab77937365af90bbf74a35be6b40b8eedf2785e42874d",
			Hex(ChaCha20Transform.EncryptWithCounter(key, 1, Bytes("000000000000004a00000000"), plain)));

		// 2.6.2: the one-time Poly1305 key is the counter-0 key stream.
		byte[] keyGen = new byte[32];
		for (int i = 0; i < 32; i++)
			keyGen[i] = (byte)(0x80 + i);
		byte[] polyKey = new byte[32];
		using (var keyCipher = new ChaCha20Transform(keyGen, Bytes("000000000001020304050607"), 0))
			keyCipher.TransformFinalBlock(polyKey, 0, 32, polyKey, 0);
		Assert.Equal("8ad5a08b905f81cc815040274ab29471a833b637e3fd0da508dbb8e2fdd1a646", Hex(polyKey));

		// 2.5.2: Poly1305 tag.
		byte[] message = Encoding.ASCII.GetBytes("Cryptographic Forum Research Group");
		using (var poly = new Poly1305Algorithm(Bytes("85d6be7857556d337f4452fe42d506a80103808afb0db2fd4abff6af4149f51b")))
		{
			poly.HashCore2(message, 0, message.Length);
			Assert.Equal("a8061dc1305136c6c22b8baf0c0127a9", Hex(poly.HashFinal2()));
		}
	}

	[Fact]
	public void ChaCha20Poly1305Aead_MatchesRfc8439AndRefusesBadTag()
	{
		// 2.8.2: the TLS AEAD construction (associated data, then ciphertext, then both lengths).
		byte[] plain = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
		const string sealedHex = "d31a8d34648e60db7b86afbc53ef7ec2a4aded51296e08fea9e2b5a736ee62d63dbea45e8ca9671282fafb69da92728b1a71de0a9e060b2905d6a5b67ecd3b3692ddbd7f2d778b8c9803aee328091b58fab324e4fad675945585808b4831d7bc3ff4def08e4b7a9de576d26586cec64b61161ae10b594f09e26a7e902ecbd0600691";
		byte[] expected = Bytes(sealedHex);
		byte[] output = new byte[plain.Length + 16];
		using (var encryptor = new AeadEncryptor(Bytes("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f")))
		{
			encryptor.SetNonce(Bytes("070000004041424344454647"));
			encryptor.SetAssociatedData(Bytes("50515253c0c1c2c3c4c5c6c7"));
			encryptor.TransformFinalBlock(plain, 0, plain.Length, output, 0);
			encryptor.CopyTag(output, plain.Length);
		}
		Assert.Equal(sealedHex, Hex(output));

		foreach (bool damaged in new[] { false, true })
		{
			if (damaged)
				expected[plain.Length + 3] ^= 1;
			var decryptor = new AeadDecryptor(Bytes("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f"));
			decryptor.SetNonce(Bytes("070000004041424344454647"));
			decryptor.SetAssociatedData(Bytes("50515253c0c1c2c3c4c5c6c7"));
			decryptor.SetTag(expected, plain.Length, 16);
			byte[] back = new byte[plain.Length];
			if (damaged)
				Assert.Throws<CryptographicException>(() => decryptor.TransformFinalBlock(expected, 0, plain.Length, back, 0));
			else
			{
				decryptor.TransformFinalBlock(expected, 0, plain.Length, back, 0);
				Assert.Equal(plain, back);
			}
		}
	}

	[Fact]
	public void GcmGhash_MatchesNistTestCase2()
	{
		// GCM test case 2 (zero key, zero IV, one zero block): GHASH over the ciphertext and the
		// length block equals the tag XOR E(K, J0).
		var settings = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.AES);
		settings.Padding = PaddingMode.None;
		settings.Mode = CipherMode.ECB;
		settings.SetKey(new byte[16]);
		using (var ghash = new MacTransform(settings.CreateEncryptor()))
		{
			byte[] block = Bytes("0388dace60b6a392f328c2b971b2fe78" + "00000000000000000000000000000080");
			ghash.HashCore2(block, 0, block.Length);
			Assert.Equal("f38cbb1ad69223dcc3457ae5b6b0f885", Hex(ghash.HashFinal2()));
		}
	}

	[Fact]
	public void GcmModeInfo_NonceOnlyContextMarshalsZeroedTag()
	{
		// The native GCM mode info built from a nonce alone carries that nonce and a 16-byte tag.
		using (var context = new CipherContext(Bytes("000102030405060708090a0b")))
		{
			context.GetContextHandle();
			Assert.Equal(12, context.CreateStructure().NonceLength);
			Assert.Equal(new byte[16], context.ReadTag());
		}
	}

	[Fact]
	public void Hmac_DisposedBeforeAnyDataOrAfterReset_DoesNotThrow()
	{
		// An SSL 3.0 record MAC released before it sealed a record, and one released after Reset.
		var unused = new Hmac(HashingAlgorithmId.SHA1, new byte[20], Ssl3MacMode.Record);
		Assert.Null(Record.Exception(() => unused.Dispose()));
		var reset = new Hmac(HashingAlgorithmId.MD5, new byte[16], Ssl3MacMode.Record);
		reset.HashCore2(new byte[8], 0, 8);
		reset.Reset();
		Assert.Null(Record.Exception(() => reset.Dispose()));
	}

	[Fact]
	public void Hmac_EmptyMessageOrAfterReset_GivesMacOfZeroBytes()
	{
		// SSL 3.0 record MACs over no data: H(key + pad2 + H(key + pad1)) with a zero key.
		var empty = new Hmac(HashingAlgorithmId.SHA1, new byte[20], Ssl3MacMode.Record);
		Assert.Equal("cc6373c7f8f2b836f709a6243183314c17e24fd1", Hex(empty.HashFinal2()));
		var reset = new Hmac(HashingAlgorithmId.MD5, new byte[16], Ssl3MacMode.Record);
		reset.HashCore2(new byte[8], 0, 8);
		reset.Reset();
		Assert.Equal("0dd63c1140e878814cabf2dff9981e11", Hex(reset.HashFinal2()));
	}

	[Fact]
	public void OpenSshBcryptPbkdf_MatchesReference()
	{
		// bcrypt_pbkdf("password", "salt", 4 rounds, 32 bytes) as OpenSSH and pyca/bcrypt give it;
		// the class OpenSshKeyCodec uses for "bcrypt" keys.
		var kdf = new Pkcs12KeyDerivation("password", Encoding.ASCII.GetBytes("salt"), 4, 32);
		Assert.Equal("5bbf0cc293587f1c3635555c27796598d47e579071bf427e9d8fbe842aba34d9", Hex(kdf.GetBytes(32)));
	}

	[Fact]
	public void Pbkdf1Chain_MatchesOpenSslBytesToKey()
	{
		// MD5, one round, salt 0102030405060708: key and IV of "openssl enc -aes-128-cbc -md md5".
		var kdf = new BcryptPbkdf(HashingAlgorithmId.MD5, "password", Bytes("0102030405060708"), 1);
		Assert.Equal("e7b0971e52ca5cc8d0539fb3412f6316", Hex(kdf.GetBytes(16)));
		Assert.Equal("f7ba2e6ee293d9f3457b99436b51ce02", Hex(kdf.GetBytes(16)));
	}
}
