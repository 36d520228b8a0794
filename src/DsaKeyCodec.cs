/*
 * Converts DSA keys between key info objects and the first-version BCrypt DSA blob, whose seed, Q
 * and X fields are read at the fixed SeedLength of 20 bytes. Encoding validates the DSAParameters
 * taken from the key info and writes the magic, P length, counter and seed, then Q, P, G, Y and,
 * for private keys, X. Decoding checks the magic through the validator and reads the same fields
 * back, taking P, G and Y at the header's P length.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

//https://msdn.microsoft.com/en-us/library/windows/desktop/aa375531(v=vs.85).aspx
internal class DsaKeyCodec : IKeyCodec, IPrivateKeyCodec, IPublicKeyCodec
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

		DsaParameterValidator.ValidateParameters(ref dsaParam, isPrivate);

		// The extra space beyond the header and P and G is sized as P length and holds Y for both
		// private and public keys.
		int bufferSize = dsaParam.P.Length;
		// Example with 128-byte P and G: the header size plus 128 + 128 + 128 for the Y slot,
		// which gives header plus 384. A private key adds 20 for X.
		int totalsize = Marshal.SizeOf(typeof(DsaStructures.PrivateBlobHeader));
		totalsize += dsaParam.P.Length + dsaParam.G.Length + bufferSize;
		if (isPrivate)
			totalsize += DsaParameterValidator.SeedLength;

		// create blob
		var keyBlob = new byte[totalsize];

		var writer = new BinaryBuffer(keyBlob);

		int magic = isPrivate ? DsaParameterValidator.BCRYPT_DSA_PRIVATE_MAGIC : DsaParameterValidator.BCRYPT_DSA_PUBLIC_MAGIC;

		// append header
		writer.WriteInt32(magic);
		writer.WriteInt32(dsaParam.P.Length);

		// Without both a seed and a positive counter, 24 bytes of 0xff fill the 4-byte counter and
		// the 20-byte seed that DecodeBlob reads back.
		if (dsaParam.Counter > 0 && dsaParam.Seed != null)
		{
			// The counter is written with plain WriteInt32 here, and DecodeBlob reads it with
			// ReadInt32 to match.
			writer.WriteInt32(dsaParam.Counter);
			writer.WriteBytes(dsaParam.Seed);
		}
		else
		{
			// No seed  - let the provider figure out the seed.
			writer.WriteFill(0xff, 24);
		}

		writer.WriteBytes(dsaParam.Q);
		writer.WriteBytes(dsaParam.P);
		writer.WriteBytes(dsaParam.G);

		if (isPrivate)
		{
			// A private blob holds Y before X.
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

		int counter = reader.ReadInt32();

		var seed = reader.ReadBytes(DsaParameterValidator.SeedLength);
		var q = reader.ReadBytes(DsaParameterValidator.SeedLength);
		var p = reader.ReadBytes(pLength);
		var g = reader.ReadBytes(pLength);
		var y = reader.ReadBytes(pLength);

		var x = isPrivate ? reader.ReadBytes(DsaParameterValidator.SeedLength) : null;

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
