/*
 * Converts RSA key info objects to and from BCRYPT_RSAKEY_BLOB byte arrays. Encoding takes
 * RSAParameters from the key info, checks that the needed fields are present, and writes a header
 * of six 32-bit values followed by the raw fields. Decoding checks the magic value, reads the
 * header lengths and then slices out the fields in order. The fields written or read depend on
 * whether the private or the public form is requested.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class RsaKeyBlobEncoder : IKeyCodec, IPrivateKeyCodec, IPublicKeyCodec {
	private const string InvalidParametersMessage = "Invalid rsa parameters.";
	private const string ExpectedPrivateBlobMessage = "Expected (full) BCRYPT_RSAKEY_BLOB with private key.";
	private const string ExpectedPublicBlobMessage = "Expected BCRYPT_RSAKEY_BLOB with public key.";

	public PrivateKeyInfo DecodePrivateKey(byte[] blob) {
		RSAParameters p = DecodeBlob(blob, true);
		return new PrivateKeyInfo(p);
	}

	public byte[] EncodePrivateKey(PrivateKeyInfo privInfo) {
		if (privInfo == null)
			throw new ArgumentNullException("privInfo");
		RSAParameters p = privInfo.GetRsaParameters();
		return EncodeBlob(ref p, true);
	}

	public PublicKeyInfo DecodePublicKey(byte[] blob) {
		RSAParameters p = DecodeBlob(blob, false);
		return new PublicKeyInfo(p);
	}

	public byte[] EncodePublicKey(PublicKeyInfo pubInfo) {
		if (pubInfo == null)
			throw new ArgumentNullException("pubInfo");
		RSAParameters p = pubInfo.GetRsaParameters();
		return EncodeBlob(ref p, false);
	}


	/// <summary>
	/// The length is the header struct size plus every written field. Example: a 3-byte exponent, a
	/// 256-byte modulus and 128-byte P and Q give header plus 515 bytes for a private blob, or
	/// header plus 259 for a public one, with a bit length of 256 * 8 = 2048. Public blobs write
	/// zero for both prime lengths.
	/// </summary>
	private byte[] EncodeBlob(ref RSAParameters rsaParams, bool privateKey) {
		ValidatePublicParameters(ref rsaParams);

		if (privateKey) {
			ValidatePrivateParameters(ref rsaParams);
		}

		int blobLen = Marshal.SizeOf(typeof(DsaStructures.beh)) + rsaParams.Exponent.Length + rsaParams.Modulus.Length;
		if (privateKey)
			blobLen += rsaParams.P.Length + rsaParams.Q.Length;

		byte[] blob = new byte[blobLen];
		BinaryBuffer bw = new BinaryBuffer(blob);

		// BCRYPT_RSAKEY_BLOB
		int dwMagic = privateKey ? 0x32415352 : 0x31415352;
		bw.WriteInt32(dwMagic);
		int bitLength = rsaParams.Modulus.Length * 8;
		bw.WriteInt32(bitLength);
		bw.WriteInt32(rsaParams.Exponent.Length);
		bw.WriteInt32(rsaParams.Modulus.Length);
		bw.WriteInt32(privateKey ? rsaParams.P.Length : 0);
		bw.WriteInt32(privateKey ? rsaParams.Q.Length : 0);
		// followed by:
		bw.WriteBytes(rsaParams.Exponent);
		bw.WriteBytes(rsaParams.Modulus);
		if (privateKey)
			bw.WriteBytes(rsaParams.P);
		if (privateKey)
			bw.WriteBytes(rsaParams.Q);

		return blob;
	}


	/// <summary>
	/// Only nulls are rejected; empty arrays pass and become zero-length fields.
	/// </summary>
	private static void ValidatePublicParameters(ref RSAParameters rsaParams) {
		if (rsaParams.Exponent == null || rsaParams.Modulus == null)
			throw new CryptographicException("Invalid rsa parameters.");
	}


	private static void ValidatePrivateParameters(ref RSAParameters rsaParams) {
		if (rsaParams.P == null || rsaParams.Q == null)
			throw new CryptographicException("Invalid rsa parameters.");
	}


	/// <summary>
	/// The stored bit length is read and ignored, so only the byte counts decide the slicing. The
	/// private form reads P and Q, then DP, DQ and InverseQ sized by the prime lengths, then D
	/// sized like the modulus.
	/// </summary>
	private RSAParameters DecodeBlob(byte[] blob, bool privateKey) {
		if (blob == null)
			throw new ArgumentNullException("blob");

		RSAParameters rsaParams = new RSAParameters();

		BinaryBuffer bw = new BinaryBuffer(blob);

		// parse header
		ReadHeader(bw, privateKey);

		bw.ReadInt32(); // bit length
		int cbPublicExp = bw.ReadInt32();
		int cbModulus = bw.ReadInt32();
		int cbPrime = bw.ReadInt32();
		int cbCrt = bw.ReadInt32();

		rsaParams.Exponent = bw.ReadBytes(cbPublicExp);
		rsaParams.Modulus = bw.ReadBytes(cbModulus);

		if (privateKey) {
			rsaParams.P = bw.ReadBytes(cbPrime);
			rsaParams.Q = bw.ReadBytes(cbCrt);
			rsaParams.DP = bw.ReadBytes(cbPrime);
			rsaParams.DQ = bw.ReadBytes(cbCrt);
			rsaParams.InverseQ = bw.ReadBytes(cbPrime);
			rsaParams.D = bw.ReadBytes(cbModulus);
		}

		return rsaParams;
	}


	/// <summary>
	/// Only the magic value is read here. Each form accepts one distinct value, and any other value
	/// throws CryptographicException.
	/// </summary>
	private void ReadHeader(BinaryBuffer bw, bool privateKey) {
		int dwMagic = bw.ReadInt32();
		if (privateKey && dwMagic != 0x33415352) {
			throw new CryptographicException("Expected (full) BCRYPT_RSAKEY_BLOB with private key.");
		} else if (!privateKey && dwMagic != 0x31415352) {
			throw new CryptographicException("Expected BCRYPT_RSAKEY_BLOB with public key.");
		}
	}
}
