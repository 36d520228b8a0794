/*
 * Converts DSA keys between key info objects and a versioned BCrypt DSA blob, for both private and
 * public keys. Encoding takes DSAParameters from the key info, checks them with
 * DsaParameterValidator, and writes a header, seed material, Q, P, G, Y and, for private keys, X.
 * Decoding lets the validator consume and check the magic, then reads the lengths and values back
 * in that same order.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

//https://msdn.microsoft.com/en-us/library/windows/desktop/aa375528(v=vs.85).aspx
internal class DsaBcryptKeyCodec : IKeyCodec, IPrivateKeyCodec, IPublicKeyCodec
{
	public Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo DecodePrivateKey(byte[] data)
	{
		var param = DecodeBlob(data, true);
		return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(param);
	}

	public byte[] EncodePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		var param = key.GetDsaParameters();
		return EncodeBlob(ref param, true);
	}

	public Rebex.Security.Cryptography.Pkcs.PublicKeyInfo DecodePublicKey(byte[] data)
	{
		var param = DecodeBlob(data, false);
		return new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo(param);
	}

	public byte[] EncodePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		var param = key.GetDsaParameters();
		return EncodeBlob(ref param, false);
	}

	private byte[] EncodeBlob(ref DSAParameters dsaParam, bool isPrivate)
	{
		if (isPrivate)
		{
			DsaParameterValidator.RequirePrivateKey(ref dsaParam);
		}

		// check that the key is valid key.
		DsaParameterValidator.ValidateParameters(ref dsaParam, isPrivate);

		int qLength = dsaParam.Q.Length;
		int pLength = dsaParam.P.Length;
		var blobVersion = DsaBlobUtil.ToKeyKind(qLength);
		int totalsize = Marshal.SizeOf(typeof(DsaStructures.PublicBlobHeader));
		// Example with no seed, a 32-byte Q, and 256-byte P and G: the header size, plus 32 for
		// the seed slot, 32 for Q, and 256 each for P, G and the P-length slot for Y, which gives
		// header plus 832. A private key adds X's length.
		totalsize += ((dsaParam.Seed != null && dsaParam.Counter > 0) ? dsaParam.Seed.Length : qLength)
			+ qLength + dsaParam.P.Length + dsaParam.G.Length + pLength;
		if (isPrivate)
			totalsize += dsaParam.X.Length;

		// create blob
		var keyBlob = new byte[totalsize];

		var writer = new BinaryBuffer(keyBlob);

		int dwMagic = isPrivate ? DsaParameterValidator.BCRYPT_DSA_PRIVATE_MAGIC_V2 : DsaParameterValidator.BCRYPT_DSA_PUBLIC_MAGIC_V2;

		// append header
		writer.WriteInt32(dwMagic);
		writer.WriteInt32(pLength);
		writer.WriteInt32((int)blobVersion);
		writer.WriteInt32(1);

		// Seed and counter are written only when both are present. Otherwise Q length is written
		// twice, and Q length plus 4 bytes of 0xff fill the counter and seed, which is 36 bytes
		// when Q is 32.
		if (dsaParam.Counter > 0 && dsaParam.Seed != null)
		{
			writer.WriteInt32(dsaParam.Seed.Length);
			writer.WriteInt32(qLength);
			writer.WriteInt32BigEndian(dsaParam.Counter);
			writer.WriteBytes(dsaParam.Seed);
		}
		else
		{
			// No seed  - let the provider figure out the seed.
			writer.WriteInt32(qLength);
			writer.WriteInt32(qLength);
			writer.WriteFill(0xff, qLength + sizeof(int));
		}

		writer.WriteBytes(dsaParam.Q);
		writer.WriteBytes(dsaParam.P);
		writer.WriteBytes(dsaParam.G);

		if (isPrivate)
		{
			writer.WriteBytes(dsaParam.Y);
			writer.WriteBytes(dsaParam.X);
		}
		else
		{
			writer.WriteBytes(dsaParam.Y);
		}

		return keyBlob;
	}

	private DSAParameters DecodeBlob(byte[] blob, bool isPrivate)
	{
		if (blob == null)
			throw new ArgumentNullException("rawPKCS8");

		var reader = new BinaryBuffer(blob);

		DsaParameterValidator.ValidateHeader(reader, isPrivate);
		int pLength = reader.ReadInt32();

		reader.ReadInt32();
		reader.ReadInt32();
		int seedLength = reader.ReadInt32();
		int qLength = reader.ReadInt32();
		int counter = reader.ReadInt32BigEndian();

		var seed = reader.ReadBytes(seedLength);
		var q = reader.ReadBytes(qLength);
		var p = reader.ReadBytes(pLength);
		var g = reader.ReadBytes(pLength);
		var y = reader.ReadBytes(pLength);

		// X stays null for public blobs, and a null X is what RequirePrivateKey rejects if such
		// parameters are later encoded as private.
		var x = isPrivate ? reader.ReadBytes(qLength) : null;

		return new DSAParameters
		{
			Counter = counter,
			Seed = seed,
			P = p,
			Q = q,
			G = g,
			Y = y,
			X = x
		};
	}
}
