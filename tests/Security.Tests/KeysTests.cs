/*
 * Tests the project's key and encoding classes: DER encoding of identifiers and key structures,
 * big-integer arithmetic, RSA, DSA and Diffie-Hellman operations, SSH key blobs and collections,
 * and private-key container formats. Key material is made once by the platform providers into two
 * static parameter sets that the key tests build project objects from. Expected DER is written as
 * hex and turned into bytes by Bytes, and most round trips encode with DerWriter and decode into a
 * fresh object with Asn1DecodingStream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Xunit;

public class KeysTests
{
	/// <summary>
	/// Dotted identifier of the RSA key algorithm, used in every AlgorithmIdentifier built here and
	/// compared with decoded ones.
	/// </summary>
	private const string RsaOid = "1.2.840.113549.1.1.1";

	// The project has no managed key generation (its key factories refuse CreateNewKey), so the
	// key material comes from the platform generator and is used through the project's classes.
	private static readonly RSAParameters Rsa = new RSACryptoServiceProvider(1024).ExportParameters(true);
	/// <summary>
	/// Holds the private value X as well, so a test that needs only the public part copies the
	/// struct and clears X.
	/// </summary>
	private static readonly DSAParameters Dsa = new DSACryptoServiceProvider(1024).ExportParameters(true);

	/// <summary>
	/// Turns each pair of hex digits into one byte, so "0500" gives { 0x05, 0x00 }; an odd last
	/// digit is dropped by the halved length, and a non-hex pair makes Convert.ToByte throw.
	/// </summary>
	private static byte[] Bytes(string hex)
	{
		byte[] result = new byte[hex.Length / 2];
		for (int i = 0; i < result.Length; i++)
			result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
		return result;
	}

	// ---- DER ----

	[Fact]
	public void Der_OidFromNumbers_EncodesToPublishedBytes()
	{
		// Tag 06, length 09, then 2A for the first two arcs (40 * 1 + 2), 86 48 for 840 and 86 F7
		// 0D for 113549 in base 128 with the high bit set on every byte but the last, then 01 01
		// 01.
		Assert.Equal(Bytes("06092A864886F70D010101"), new ObjectIdentifier(RsaOid).Encode(true));
		// 2.5.4.3 (commonName): the first two arcs share one byte, 40 * 2 + 5 = 0x55.
		Assert.Equal(Bytes("0603550403"), new ObjectIdentifier("2.5.4.3").Encode(true));
	}

	[Fact]
	public void Der_NestedStructure_ReadsBackNodeForNode()
	{
		// SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING }.
		AlgorithmIdentifier algorithm = new AlgorithmIdentifier(new ObjectIdentifier(RsaOid), new NullValue().EncodeToBytes());
		// This encodes as the INTEGER 02 03 01 00 01, which becomes the content of the BIT STRING
		// below.
		byte[] key = DerWriter.Encode(new IntegerValue(new byte[] { 0x01, 0x00, 0x01 }, false));
		byte[] der = DerWriter.Encode(new PublicKeyInfo(algorithm, key));
		// The outer length 0x17 = 23 is the 15-byte algorithm SEQUENCE plus the 8-byte BIT STRING,
		// whose first content byte 00 is the unused-bits count.
		Assert.Equal(Bytes("3017" + "300D06092A864886F70D0101010500" + "0306000203010001"), der);

		PublicKeyInfo read = new PublicKeyInfo();
		Asn1DecodingStream.Decode(read, der);
		Assert.Equal(RsaOid, read.KeyAlgorithm.Oid.Value);
		Assert.Equal(Bytes("0500"), read.KeyAlgorithm.Parameters);
		Assert.Equal(key, read.GetKeyBytes());
		// Encoding the decoded object gives back the same bytes, so decoding keeps every node.
		Assert.Equal(der, DerWriter.Encode(read));
	}

	[Fact]
	public void Der_TruncatedInput_IsRefused()
	{
		byte[] der = DerWriter.Encode(new RsaPrivateKey(Rsa));
		// The offset and count overloads decode all but the last byte; ThrowsAny is used because
		// no exception type is fixed.
		Assert.ThrowsAny<Exception>(() => Asn1DecodingStream.Decode(new RsaPrivateKey(), der, 0, der.Length - 1));
		// A length field that claims more content than follows.
		Assert.ThrowsAny<Exception>(() => Asn1DecodingStream.Decode(new RsaPrivateKey(), Bytes("3005020100")));
	}

	// ---- big integers ----

	[Fact]
	public void LargeInteger_ModPow_ResultIsFullyReduced()
	{
		// 175652717898042^3 mod (2^48 + 1): the last Montgomery step ends just above the modulus.
		Assert.Equal(Bytes("3B7711AA"), LargeInteger.FromLong(175652717898042).ModPow(3, LargeInteger.FromLong(0x1000000000001)).ToByteArray(false));
		// One-word moduli, one after the other.
		Assert.Equal(Bytes("02"), LargeInteger.FromInt(3).ModPow(2, 7).ToByteArray(false));
		// 2^3 = 8 is already below 11, while 3^2 = 9 above reduces to 9 - 7 = 2.
		Assert.Equal(Bytes("08"), LargeInteger.FromInt(2).ModPow(3, 11).ToByteArray(false));
	}

	[Fact]
	public void LargeInteger_Remainder_WhenTheDigitGuessMustBeLowered()
	{
		// Knuth's algorithm D adds the divisor back for this pair.
		LargeInteger dividend = LargeInteger.FromUnsignedBytes(Bytes("7FFFFFFF800000000000000000000000"));
		// The divisor's highest bit is set, the normalized form algorithm D works with.
		LargeInteger divisor = LargeInteger.FromUnsignedBytes(Bytes("800000000000000000000001"));
		// The remainder, 7FFF...02, is below the divisor 8000...01, as a fully reduced remainder
		// must be.
		Assert.Equal(Bytes("7FFFFFFFFFFFFFFF00000002"), (dividend % divisor).ToByteArray(false));
	}

	// ---- keys ----

	[Fact]
	public void Rsa_SignsAndVerifiesHash_ChangedHashFails()
	{
		ManagedRsa rsa = new ManagedRsa();
		rsa.ImportParameters(Rsa);
		ManagedRsa verifier = new ManagedRsa();
		// The verifier gets only the modulus and exponent, so a passing check cannot rest on the
		// private parts.
		verifier.ImportParameters(new RSAParameters { Modulus = Rsa.Modulus, Exponent = Rsa.Exponent });

		// A 36-byte MD5+SHA-1 hash is padded without a DigestInfo, so no hash OID is needed.
		byte[] hash = new byte[36];
		new Random(1).NextBytes(hash);
#pragma warning disable 618
		// The obsolete-member warning 618 is turned off just around these legacy calls.
		byte[] signature = rsa.SignHashLegacy(hash);
		Assert.True(verifier.VerifySignatureLegacy(hash, signature));
		hash[0] ^= 1;
		Assert.False(verifier.VerifySignatureLegacy(hash, signature));
#pragma warning restore 618
	}

	[Fact]
	public void Rsa_EncryptDecrypt_RoundTrip()
	{
		ManagedRsa rsa = new ManagedRsa();
		rsa.ImportParameters(Rsa);
		byte[] secret = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
		byte[] encrypted = rsa.EncryptWithDefaultPadding(secret);
		// A 1024-bit modulus gives 128 bytes of ciphertext whatever the length of the 10-byte
		// input.
		Assert.Equal(128, encrypted.Length);
		Assert.Equal(secret, rsa.DecryptWithDefaultPadding(encrypted));
	}

	[Fact]
	public void Dsa_SignsAndVerifiesHash_ChangedHashFails()
	{
		DsaAlgorithm dsa = new DsaAlgorithm();
		dsa.ImportParameters(Dsa);
		DsaAlgorithm verifier = new DsaAlgorithm();
		DSAParameters pub = Dsa;
		// DSAParameters is a struct, so pub is a copy; clearing its X leaves the shared Dsa set
		// whole for later tests.
		pub.X = null;
		verifier.ImportParameters(pub);

		byte[] hash = SHA1.Create().ComputeHash(new byte[] { 1, 2, 3 });
		byte[] signature = dsa.CreateSignature(hash);
		Assert.True(verifier.VerifySignature(hash, signature));
		// Flips one bit in the last of the 20 SHA-1 bytes.
		hash[19] ^= 1;
		Assert.False(verifier.VerifySignature(hash, signature));
	}

	[Fact]
	public void DiffieHellman_TwoParties_AgreeOnSecret_AndRefuseTrivialPeerValue()
	{
		// Both parties import the same P and G, so their exported public values and derived
		// secrets must fit each other.
		DiffieHellmanParameters group = new DiffieHellmanParameters { P = DiffieHellmanBase.GetPrimeGroup2(), G = DiffieHellmanBase.GetGenerator() };
		ManagedDiffieHellman alice = new ManagedDiffieHellman();
		alice.ImportParameters(group);
		ManagedDiffieHellman bob = new ManagedDiffieHellman();
		bob.ImportParameters(group);

		byte[] a = alice.DeriveSharedSecret(bob.ExportPublicKey());
		Assert.Equal(a, bob.DeriveSharedSecret(alice.ExportPublicKey()));

		// A peer value of 1 gives 1 for any exponent, a secret anyone could know, so the
		// derivation must refuse it.
		Assert.ThrowsAny<Exception>(() => alice.DeriveSharedSecret(new byte[] { 1 }));
	}

	// ---- SSH keys ----

	[Fact]
	public void SshKey_DsaSignature_VerifiesThroughPublicBlob()
	{
		SshPrivateKey key = new SshPrivateKey(Dsa);
		// The same lookup text names the algorithm for signing and verifying;
		// SshKey_AlgorithmNames_MapToKeyTypes shows GetAlgorithm maps it to DSS.
		string name = StringLookup.GetString(22374);
		byte[] data = { 10, 20, 30 };
		byte[] signature = key.SignData(data, name, false);

		// The public key is rebuilt from the blob alone, so verification uses no private state.
		SshPublicKey pub = new SshPublicKey(key.GetPublicKeyBlob());
		Assert.Equal(SshHostKeyAlgorithm.DSS, pub.KeyAlgorithm);
		Assert.Equal(1024, pub.KeySize);
		Assert.True(pub.VerifySignature(data, signature, name));
		data[0] ^= 1;
		Assert.False(pub.VerifySignature(data, signature, name));
	}

	[Fact]
	public void SshKey_RsaBlob_IsNameExponentModulusAsMpints()
	{
		SshPrivateKey key = new SshPrivateKey(Rsa);
		byte[] blob = key.GetPublicKeyBlob();
		BinaryBuffer reader = new BinaryBuffer(blob);
		Assert.Equal(StringLookup.GetString(22367), reader.ReadBlockString());
		// The exponent 65537 comes back as the three bytes 01 00 01.
		Assert.Equal(Bytes("010001"), reader.ReadBlock());
		// The modulus has its top bit set, so the mpint carries a leading zero byte.
		byte[] modulus = reader.ReadBlock();
		// 128 bytes for the 1024-bit modulus plus the leading zero.
		Assert.Equal(129, modulus.Length);
		Assert.Equal(0, modulus[0]);

		SshPublicKey pub = new SshPublicKey(blob);
		Assert.Equal(SshHostKeyAlgorithm.RSA, pub.KeyAlgorithm);
		Assert.Equal(1024, pub.KeySize);

		BinaryBuffer other = new BinaryBuffer();
		other.WriteString("unknown");
		// A blob whose name string is not recognized is refused by the constructor.
		Assert.Throws<NotSupportedException>(() => new SshPublicKey(other.ToArray()));
	}

	[Fact]
	public void SshKey_AlgorithmNames_MapToKeyTypes()
	{
		// The server accepts a publickey request only for the key type its name maps to.
		Assert.Equal(SshHostKeyAlgorithm.RSA, SshPublicKey.GetAlgorithm(StringLookup.GetString(22346)));
		Assert.Equal(SshHostKeyAlgorithm.DSS, SshPublicKey.GetAlgorithm(StringLookup.GetString(22374)));
		Assert.Equal(SshHostKeyAlgorithm.Certificate, SshPublicKey.GetAlgorithm(StringLookup.GetString(22286)));
		Assert.Equal(SshHostKeyAlgorithm.ED25519, SshPublicKey.GetAlgorithm(StringLookup.GetString(22495)));
		// GetAlgorithm answers None for an unknown name instead of throwing as the constructor
		// does.
		Assert.Equal(SshHostKeyAlgorithm.None, SshPublicKey.GetAlgorithm("unknown"));
	}

	[Fact]
	public void SshKey_Fingerprint_IsSha256OfBlob()
	{
		byte[] blob = new SshPrivateKey(Dsa).GetPublicKeyBlob();
		// The fingerprint is the 32-byte SHA-256 of the raw blob bytes.
		Assert.Equal(SHA256.Create().ComputeHash(blob), new SshPublicKey(blob).Fingerprint.ToArray());
	}

	[Fact]
	public void HostKeys_OneKeyPerAlgorithm_RemoveOnlyTheSameInstance()
	{
		PrivateKeyCollection keys = new PrivateKeyCollection();
		SshPrivateKey rsa = new SshPrivateKey(Rsa);
		keys.Add(rsa);
		keys.Add(new SshPrivateKey(Dsa));
		// A second RSA key is refused because the collection already holds one for that algorithm.
		Assert.Throws<InvalidOperationException>(() => keys.Add(new SshPrivateKey(Rsa)));
		// Remove matches the instance, so a separate object with the same key material is not
		// found.
		Assert.False(keys.Remove(new SshPrivateKey(Rsa)));
		Assert.True(keys.Remove(rsa));
		Assert.Single(keys);

		keys.IsReadOnly = true;
		Assert.Throws<InvalidOperationException>(() => keys.Add(rsa));
	}

	[Fact]
	public void KeyAlgorithm_SameNamesAndSize_GivesTheRequestedCodec()
	{
		// ForKeySize caches its entry under these names and size, with its own codec.
		KeyAlgorithm2 cached = KeyAlgorithm2.ForKeySize(KeySize.Size2048);
		IKeyCodec codec = new DsaKeyCodec();
		// Asking with the same names and size still gives an entry carrying the codec passed in,
		// not the cached one's.
		Assert.Same(codec, KeyAlgorithm2.CreateWithCodec(KeySize.Size2048, "EC", "ECDSA", codec).Codec);
		Assert.Null(KeyAlgorithm2.CreateNamed(KeySize.Size2048, "EC", "ECDSA").Codec);
		// The earlier calls leave the entry cached by ForKeySize in place.
		Assert.Same(cached, KeyAlgorithm2.ForKeySize(KeySize.Size2048));
	}

	[Fact]
	public void NativeFile_IsValidHandle_RefusesNullAndInvalidHandleValue()
	{
		// Only the value is checked; no system handle is opened.
		Assert.True(NativeFile.IsValidHandle(new IntPtr(0x1234)));
		Assert.False(NativeFile.IsValidHandle(IntPtr.Zero));
		Assert.False(NativeFile.IsValidHandle(NativeFile.InvalidHandleValue));
	}

	// ---- key formats ----

	[Fact]
	public void Format_TraditionalRsaAndDsa_RoundTrip()
	{
		RsaPrivateKey rsa = new RsaPrivateKey();
		Asn1DecodingStream.Decode(rsa, DerWriter.Encode(new RsaPrivateKey(Rsa)));
		RSAParameters r = rsa.ToParameters();
		Assert.Equal(Rsa.Modulus, r.Modulus);
		Assert.Equal(Rsa.D, r.D);
		Assert.Equal(Rsa.InverseQ, r.InverseQ);

		DsaPrivateKey dsa = new DsaPrivateKey();
		Asn1DecodingStream.Decode(dsa, DerWriter.Encode(new DsaPrivateKey(Dsa)));
		DSAParameters d = dsa.ToDsaParameters();
		Assert.Equal(Dsa.P, d.P);
		Assert.Equal(Dsa.X, d.X);
	}

	[Fact]
	public void Format_TraditionalRsa_DerivedCrtExponentsAreWrittenAsGiven()
	{
		// Without DP and DQ both are derived: 200 mod (251 - 1) and 200 mod (241 - 1), 0xC8 each.
		RSAParameters key = new RSAParameters { Modulus = Bytes("EC4B"), Exponent = Bytes("03"), D = Bytes("C8"), P = Bytes("FB"), Q = Bytes("F1"), InverseQ = Bytes("01") };
		byte[] derived = DerWriter.Encode(new RsaPrivateKey(key));
		key.DP = key.DQ = Bytes("C8");
		// Giving DP and DQ as 0xC8 yields the same DER, so the derived exponents are written with
		// the values computed above.
		Assert.Equal(DerWriter.Encode(new RsaPrivateKey(key)), derived);
	}

	[Fact]
	public void Format_OpenSsh_MismatchedCheckWordsAreRefused()
	{
		// An unencrypted container whose private block starts with two different check words, the
		// sign of a wrong passphrase. The key parsers after this step build keys under hidden OIDs.
		BinaryBuffer priv = new BinaryBuffer();
		priv.WriteInt32BigEndian(1);
		// Check words 1 and 2 differ, which the importer must treat as a failed decryption.
		priv.WriteInt32BigEndian(2);
		BinaryBuffer file = new BinaryBuffer();
		// Fields in container order: a NUL-ended header, two name strings, an empty options block,
		// the key count, the public blob, then the private block.
		file.WriteCString(StringLookup.GetString(79554));
		file.WriteString(StringLookup.GetString(27622));
		file.WriteString(StringLookup.GetString(27622));
		file.WriteBlock(new byte[0]);
		file.WriteInt32BigEndian(1);
		file.WriteBlock(new SshPrivateKey(Dsa).GetPublicKeyBlob());
		file.WriteBlock(priv.ToArray());
		// No passphrase is given, so the check words are compared as stored.
		Assert.Throws<CryptographicException>(() => new OpenSshKeyCodec().ImportPrivateKey(file.ToArray(), null));
	}

	[Fact]
	public void Format_Pkcs8_SaveAndLoad()
	{
		PrivateKeyInfo info = new PrivateKeyInfo(new AlgorithmIdentifier(new ObjectIdentifier(RsaOid), new NullValue().EncodeToBytes()),
			DerWriter.Encode(new RsaPrivateKey(Rsa)), null, null);
		MemoryStream saved = new MemoryStream();
		// Saved as raw PKCS #8 with no password, so Load below also takes null.
		info.Save(saved, null, PrivateKeyFormat.RawPkcs8);

		PrivateKeyInfo loaded = new PrivateKeyInfo();
		loaded.Load(saved.ToArray(), null);
		Assert.Equal(RsaOid, loaded.KeyAlgorithm.Oid.Value);
		// The inner RSA key bytes survive the save and load unchanged.
		Assert.Equal(info.GetPrivateKeyBytes(), loaded.GetPrivateKeyBytes());
	}
}
