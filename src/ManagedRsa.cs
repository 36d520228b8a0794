/*
 * Carries out RSA on managed big integers behind both the platform RSA base class and the
 * library's key, cipher, signature and exporter interfaces. A key gets in only through
 * ImportParameters, and EncryptValue, DecryptValue and ExportParameters first check that a modulus
 * is loaded. Key wrapping adds PKCS#1 type-2 or OAEP padding before EncryptValue and strips it
 * after DecryptValue. PKCS#1 signing DER-encodes a DigestInfo, adds type-1 padding and applies
 * DecryptValue; verification applies EncryptValue, checks the padding and compares algorithm
 * identifier and hash. PSS is handed to a separate signer that works through this instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <exclude />
internal class ManagedRsa : System.Security.Cryptography.RSA, IKeyAlgorithm, ISignatureAlgorithm, IKeyCipher, IKeyExporter
{
	/// <summary>
	/// Bounds in bits, used by the constructor, ImportParameters and GetKeyFactory alike.
	/// </summary>
	private const int MinimumKeySizeBits = 256;
	private const int MaximumKeySizeBits = 16384;

	/// <summary>
	/// Modulus; while it is null no key is loaded, and ThrowIfNotInitialized tests only this field.
	/// </summary>
	private LargeInteger m_n;
	private LargeInteger m_e;
	/// <summary>
	/// Private exponent; null for a public-only key, which makes DecryptValue and therefore signing
	/// throw.
	/// </summary>
	private LargeInteger m_d;
	/// <summary>
	/// After CalculateProperties m_p is the larger prime, so m_inverse, which is q⁻¹ mod p, fits
	/// the CRT step in DecryptValue.
	/// </summary>
	private LargeInteger m_p;
	private LargeInteger m_q;
	/// <summary>
	/// CRT exponents d mod (p−1) and d mod (q−1); DecryptValue uses the CRT path only when
	/// m_inverse is set.
	/// </summary>
	private LargeInteger m_dp;
	private LargeInteger m_dq;
	private LargeInteger m_inverse;

	/// <summary>
	/// Name-to-group table for ToObjectIdentifier, built on first use.
	/// </summary>
	private static Dictionary<string, int> s_hashNames;

	public ManagedRsa()
		: this(1024, false)
	{
	}

	public ManagedRsa(int keySize)
		: this(keySize, false)
	{
	}

	internal ManagedRsa(bool requestPrivateCsp)
		: this(1024, requestPrivateCsp)
	{
	}

	/// <summary>
	/// Construction fails when requestPrivateCsp is false and FeatureFlags2.ManagedRsaDisabled
	/// is set, so only callers passing true get a managed instance in that case. The size check
	/// runs after that gate.
	/// </summary>
	private ManagedRsa(int keySize, bool requestPrivateCsp)
	{
		if (!requestPrivateCsp && FeatureFlags2.ManagedRsaDisabled)
		{
			throw new System.Security.Cryptography.CryptographicException(
				StringLookup.GetString(76128));
		}

		if (keySize < MinimumKeySizeBits || keySize > MaximumKeySizeBits)
			throw new System.ArgumentException(StringLookup.GetString(74443), StringLookup.GetString(87212));

		// set properties
		KeySizeValue = keySize;
		// Any whole number of bits inside the range is legal (step 1).
		LegalKeySizesValue = new KeySizes[] { new KeySizes(MinimumKeySizeBits, MaximumKeySizeBits, 1) };
	}

	public override string SignatureAlgorithm
	{
		get { return StringLookup.GetString(77897); }
	}

	public override string KeyExchangeAlgorithm
	{
		get { return StringLookup.GetString(77854); }
	}

	/// <summary>
	/// The name is a fixed prefix followed by the current key size, so it changes when
	/// ImportParameters changes KeySizeValue.
	/// </summary>
	string IKeyAlgorithm.Name { get { return StringLookup.GetString(97275) + KeySizeValue; } }

	Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId { get { return Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.RSA; } }

	private void ThrowIfNotInitialized()
	{
		if (m_n == null)
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(76163));
	}

	private void CalculateProperties()
	{
		// Orders the primes so that p > q before the CRT values are derived.
		if (m_p < m_q)
		{
			LargeInteger temp = m_p;
			m_p = m_q;
			m_q = temp;
		}

		LargeInteger pMinusOne = m_p - (LargeInteger)1;
		LargeInteger qMinusOne = m_q - (LargeInteger)1;
		// Derives d as e⁻¹ mod (p−1)(q−1). With p=61, q=53, e=17 the product is 3120 and d=2753,
		// so dp=2753 mod 60=53, dq=2753 mod 52=49 and inverse=53⁻¹ mod 61=38, because
		// 53·38=2014=33·61+1.
		m_d = m_e.ModInverse(pMinusOne * qMinusOne);
		m_dp = m_d.ModPositive(pMinusOne);
		m_dq = m_d.ModPositive(qMinusOne);
		m_inverse = m_q.ModInverse(m_p);
	}

	public override System.Security.Cryptography.RSAParameters ExportParameters(bool includePrivateParameters)
	{
		ThrowIfNotInitialized();

		System.Security.Cryptography.RSAParameters rsaParameters = new System.Security.Cryptography.RSAParameters();
		// Public fields are always exported once a key is loaded.
		rsaParameters.Exponent = m_e.ToByteArray(false);
		rsaParameters.Modulus = m_n.ToByteArray(false);

		// D is exported only when it is asked for and known; the five CRT fields are added only if
		// all of them are present, so a key imported with D but no primes exports D alone.
		if (includePrivateParameters && m_d != null)
		{
			rsaParameters.D = m_d.ToByteArray(false);

			if (m_p != null && m_q != null && m_dp != null && m_dq != null && m_inverse != null)
			{
				rsaParameters.P = m_p.ToByteArray(false);
				rsaParameters.Q = m_q.ToByteArray(false);
				rsaParameters.DP = m_dp.ToByteArray(false);
				rsaParameters.DQ = m_dq.ToByteArray(false);
				rsaParameters.InverseQ = m_inverse.ToByteArray(false);
			}
		}

		return rsaParameters;
	}

	public override void ImportParameters(System.Security.Cryptography.RSAParameters parameters)
	{
		// Modulus and exponent are both required; all other fields are optional.
		if (parameters.Modulus == null || parameters.Exponent == null)
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(76194));

		// modulus and exponent (public key)
		m_n = LargeInteger.FromUnsignedBytes(parameters.Modulus);
		m_e = LargeInteger.FromUnsignedBytes(parameters.Exponent);

		// The key size is taken from the modulus bit length, so a 256-byte modulus whose top bit
		// is set gives 2048.
		KeySizeValue = m_n.BitLength();
		if (KeySizeValue < MinimumKeySizeBits || KeySizeValue > MaximumKeySizeBits)
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(76353), KeySizeValue.ToString());

		// additional private parameters
		if (parameters.P != null && parameters.Q != null)
		{
			m_p = LargeInteger.FromUnsignedBytes(parameters.P);
			m_q = LargeInteger.FromUnsignedBytes(parameters.Q);

			if (parameters.D != null && parameters.DP != null && parameters.DQ != null && parameters.InverseQ != null)
			{
				m_d = LargeInteger.FromUnsignedBytes(parameters.D);
				m_dp = LargeInteger.FromUnsignedBytes(parameters.DP);
				m_dq = LargeInteger.FromUnsignedBytes(parameters.DQ);
				m_inverse = LargeInteger.FromUnsignedBytes(parameters.InverseQ);
			}
			else
			{
				CalculateProperties();
			}
		}
		else
		{
			// Without primes the CRT state is cleared, so DecryptValue falls back to c^d mod n
			// when D is given.
			m_p = null;
			m_q = null;
			m_dp = null;
			m_dq = null;
			m_inverse = null;

			if (parameters.D != null)
				m_d = LargeInteger.FromUnsignedBytes(parameters.D);
			else
				m_d = null;
		}
	}

	System.Security.Cryptography.CspParameters IKeyExporter.GetCspParameters()
	{
		return null;
	}

	Rebex.Security.Cryptography.Pkcs.PublicKeyInfo IKeyExporter.ExportPublicKey()
	{
		System.Security.Cryptography.RSAParameters parameters = this.ExportParameters(false);
		return new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo(parameters);
	}

	Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo IKeyExporter.GetPrivateKeyInfo(bool includePublicKeyInfo)
	{
		System.Security.Cryptography.RSAParameters parameters = this.ExportParameters(true);
		return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(parameters);
	}

	/// <summary>
	/// A byte array is taken to be a hash value and identified by its length; a HashAlgorithm
	/// instance is identified by type. Both routes give the same identifier for matching inputs,
	/// for example 16 bytes and an MD5 instance. The 36-byte length matches CombinedMd5Sha1. Any
	/// other length or type throws.
	/// </summary>
	private static string GetHashingAlgorithmOid(object algorithmIdentifier)
	{
		byte[] hash = algorithmIdentifier as byte[];
		if (hash != null)
		{
			switch (hash.Length)
			{
				case 16:
					return StringLookup.GetString(83949);

				case 20:
					return StringLookup.GetString(83625);

				case 36:
					return StringLookup.GetString(77241);

				case 28:
					return StringLookup.GetString(83792);

				case 32:
					return StringLookup.GetString(83818);

				case 48:
					return StringLookup.GetString(83769);

				case 64:
					return StringLookup.GetString(83923);

				default:
					throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83899));
			}
		}

		// Type tests accept derived classes, so any implementation of, say, SHA256 is recognized.
		if (algorithmIdentifier is System.Security.Cryptography.HashAlgorithm)
		{
			if (algorithmIdentifier is System.Security.Cryptography.MD5)
				return StringLookup.GetString(83949);

			if (algorithmIdentifier is System.Security.Cryptography.SHA1)
				return StringLookup.GetString(83625);

			if (algorithmIdentifier is System.Security.Cryptography.SHA256)
				return StringLookup.GetString(83818);

			if (algorithmIdentifier is System.Security.Cryptography.SHA384)
				return StringLookup.GetString(83769);

			if (algorithmIdentifier is System.Security.Cryptography.SHA512)
				return StringLookup.GetString(83923);

			if (algorithmIdentifier is CombinedMd5Sha1)
				return StringLookup.GetString(77241);
		}

		throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83899));
	}

	/// <summary>
	/// Maps a hash name to one of 20 codes and then to a group. Several names share a group and get
	/// the same identifier. A null or unknown name throws.
	/// </summary>
	internal static Rebex.Security.Cryptography.ObjectIdentifier ToObjectIdentifier(string algorithmName)
	{
		if (algorithmName != null)
		{
			if (s_hashNames == null)
			{
				// The table is filled completely before it is published to the static field, so
				// readers never see a partial table.
				var table = new Dictionary<string, int>(20);
				table.Add(StringLookup.GetString(83843), 0);
				table.Add(StringLookup.GetString(83862), 1);
				table.Add(StringLookup.GetString(83866), 2);
				table.Add(StringLookup.GetString(83949), 3);
				table.Add(StringLookup.GetString(83803), 4);
				table.Add(StringLookup.GetString(83798), 5);
				table.Add(StringLookup.GetString(83625), 6);
				table.Add(StringLookup.GetString(77241), 7);
				table.Add(StringLookup.GetString(83833), 8);
				table.Add(StringLookup.GetString(83826), 9);
				table.Add(StringLookup.GetString(83792), 10);
				table.Add(StringLookup.GetString(83720), 11);
				table.Add(StringLookup.GetString(83713), 12);
				table.Add(StringLookup.GetString(83818), 13);
				table.Add(StringLookup.GetString(83746), 14);
				table.Add(StringLookup.GetString(83931), 15);
				table.Add(StringLookup.GetString(83769), 16);
				table.Add(StringLookup.GetString(83964), 17);
				table.Add(StringLookup.GetString(83957), 18);
				table.Add(StringLookup.GetString(83923), 19);
				s_hashNames = table;
			}

			int code;
			if (s_hashNames.TryGetValue(algorithmName, out code))
			{
				switch (code)
				{
					case 0:
					case 1:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83862));

					case 2:
					case 3:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83949));

					case 4:
					case 5:
					case 6:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83625));

					// This name yields null, which makes signing and verifying use the raw hash
					// without a DigestInfo wrapper.
					case 7:
						return null;

					case 8:
					case 9:
					case 10:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83792));

					case 11:
					case 12:
					case 13:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83818));

					case 14:
					case 15:
					case 16:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83769));

					case 17:
					case 18:
					case 19:
						return new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(83923));
				}
			}
		}

		throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83899));
	}

	/// <summary>
	/// Expects the block without its leading zero. With type 2 and a 12-byte block whose byte 9 is
	/// zero, the scan stops at i=9 and returns the 2 bytes at indices 10 and 11. With exact set,
	/// malformed input throws; otherwise it returns null, which verification uses to report false.
	/// </summary>
	internal static byte[] RemovePkcs1Padding(byte[] block, int type, bool exact)
	{
		// PKCS#1 padding removal (leading zero byte already stripped)

		// Type      1B  (0x01 = type1 = hash signature, 0x02 = type2 = encryption)
		// Filler    nB  (at least 8 bytes)
		// Separator 1B  (0x00)
		// Data      N

		if (block.Length < 10 || block[0] != type)
		{
			if (exact)
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(77838));
			return null;
		}

		// skip padding by searching for the zero separator
		var i = 9;
		// The scan starts at index 9, past the type byte and eight filler bytes. The 10-byte
		// minimum length guarantees that index exists.
		while (block[i] != 0)
		{
			// Type-1 filler must be 0xFF up to the separator; type-2 filler can be any nonzero
			// bytes.
			if (type == 1 && block[i] != 0xff)
			{
				if (exact)
					throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(77838));
				return null;
			}

			i++;
			if (i >= block.Length)
			{
				if (exact)
					throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(77838));
				return null;
			}
		}

		// Everything after the separator is the payload; a separator in the last byte gives an
		// empty array.
		var result = new byte[block.Length - i - 1];
		Array.Copy(block, i + 1, result, 0, block.Length - i - 1);
		return result;
	}

	/// <summary>
	/// Builds type || filler || 0x00 || data without the leading zero. For totalLength 128 and 35
	/// data bytes the array has 127 bytes: type at 0, 90 filler bytes at 1..90, separator at 91 and
	/// data at 92..126. Requiring data.Length + 11 keeps the filler at 8 bytes or more.
	/// </summary>
	private static byte[] CreatePaddedBlock(int totalLength, byte[] data, int paddingBlockType)
	{
		if (totalLength < data.Length + 11)
			throw new System.ArgumentException(StringLookup.GetString(77828), StringLookup.GetString(92992));

		// the leading zero byte is omitted
		var result = new byte[totalLength - 1];

		var paddingSize = result.Length - 2 - data.Length;

		byte[] padding;
		if (paddingBlockType == 1)
		{
			// all ones padding
			padding = new byte[paddingSize];
			for (var i = 0; i < paddingSize; i++)
				padding[i] = 0xff;
		}
		else
		{
			// random filler bytes
			padding = FeatureFlags2.GetNonZeroRandomBytes(paddingSize);
		}

		// block structure
		result[0] = (byte)paddingBlockType;
		// The separator byte is never written; it stays zero from array initialization, between
		// the filler and the data.
		System.Buffer.BlockCopy(data, 0, result, result.Length - data.Length, data.Length);
		System.Buffer.BlockCopy(padding, 0, result, 1, padding.Length);

		return result;
	}

	/// <summary>
	/// Only PKCS#1 v1.5 and OAEP wrapping are handled.
	/// </summary>
	bool IKeyCipher.CanHandleRequest(HashSpec data)
	{
		switch (data.Kind)
		{
			case PaddingMode3.Pkcs1:
			case PaddingMode3.Oaep:
				return true;

			default:
				return false;
		}
	}

	public override byte[] DecryptValue(byte[] rgb)
	{
		ThrowIfNotInitialized();

		if (this.m_d == null)
			throw (new System.Security.Cryptography.CryptographicException(StringLookup.GetString(86815)));

		// CRT path: m = v2 + q·((q⁻¹·(v1−v2)) mod p). ModPositive keeps the bracket nonnegative
		// when v1 < v2, so h lands in [0, n).
		if (m_inverse != null)
		{
			// Chinese remainder theorem
			var c = LargeInteger.FromUnsignedBytes(rgb);
			var v1 = c.ModPow(m_dp, m_p);
			var v2 = c.ModPow(m_dq, m_q);
			var v3 = (m_inverse * (v1 - v2)).ModPositive(m_p);
			var h = v2 + v3 * m_q;
			return h.ToByteArray(false);
		}
		// Without CRT values the plain exponentiation with d and n is used.
		var cipher = LargeInteger.FromUnsignedBytes(rgb);
		var m = cipher.ModPow(m_d, m_n);
		return m.ToByteArray(false);
	}

	public override byte[] EncryptValue(byte[] rgb)
	{
		ThrowIfNotInitialized();

		// Raw public operation with no padding. Both signature verification and key wrapping rely
		// on it.
		var m = LargeInteger.FromUnsignedBytes(rgb);
		var c = m.ModPow(m_e, m_n);
		return c.ToByteArray(false);
	}

	byte[] IKeyCipher.Decrypt(byte[] data, HashSpec options)
	{
		return UnwrapKeyDataInternal(data, options);
	}

	private byte[] UnwrapKeyDataInternal(byte[] data, HashSpec options)
	{
		if (data == null)
			throw new System.ArgumentNullException(StringLookup.GetString(92992));

		bool useOaep;
		// Throws for any padding kind other than OAEP or PKCS#1.
		WrapKeyOptionsToAlgorithmId(options, out useOaep);

		// decrypt
		var decryptedData = DecryptValue(data);

		if (useOaep)
		{
			// Rounds bits up to bytes, so 2047 bits gives 256 and 1024 gives 128.
			int modulusLength = ((KeySizeValue + 7) / 8);
			var hashProvider = new HashComputer2(options.HashId);
			var maskGeneratorHashProvider = new HashComputer2(options.SecondHashId);
			var oaep = new IesEngine(hashProvider, new Mgf1(maskGeneratorHashProvider));
			// The integer result can lose leading zero bytes, so it is left-padded back to the
			// modulus length that OAEP decoding works on. Separate hash providers serve the OAEP
			// digest and MGF1, and options.Key is passed through to both the encode and decode
			// steps.
			return oaep.DecryptCore(modulusLength, ByteArrayUtilities.PadLeft(decryptedData, modulusLength), options.Key);
		}
		else
		{
			// Type-2 removal in exact mode, so bad padding throws instead of returning null.
			return RemovePkcs1Padding(decryptedData, 2, true);
		}
	}

	public byte[] DecryptWithDefaultPadding(byte[] data)
	{
		return UnwrapKeyDataInternal(data, HashSpec.Empty);
	}

	byte[] IKeyCipher.Encrypt(byte[] keyData, HashSpec options)
	{
		return WrapKeyDataInternal(keyData, options);
	}

	private byte[] WrapKeyDataInternal(byte[] keyData, HashSpec options)
	{
		if (keyData == null)
			throw new System.ArgumentNullException(StringLookup.GetString(92992));

		bool useOaep;
		WrapKeyOptionsToAlgorithmId(options, out useOaep);

		int modulusLength = ((KeySizeValue + 7) / 8);

		byte[] paddedKeyData;
		if (useOaep)
		{
			var hashProvider = new HashComputer2(options.HashId);
			var maskGeneratorHashProvider = new HashComputer2(options.SecondHashId);
			var oaep = new IesEngine(hashProvider, new Mgf1(maskGeneratorHashProvider));

			// OAEP output goes straight to EncryptValue; the PKCS#1 branch below omits the leading
			// zero byte and rebuilds the block the same way.
			paddedKeyData = oaep.EncryptCore(modulusLength, keyData, 0, keyData.Length, options.Key);
		}
		else
		{
			paddedKeyData = CreatePaddedBlock(modulusLength, keyData, 2);
		}

		var encryptedData = EncryptValue(paddedKeyData);

		// Left-pads the ciphertext to the modulus length, so the output always has a fixed size.
		return ByteArrayUtilities.PadLeft(encryptedData, modulusLength);
	}

	private static void WrapKeyOptionsToAlgorithmId(HashSpec options, out bool useOaep)
	{
		switch (options.Kind)
		{
			case PaddingMode3.Oaep:
				useOaep = true;
				return;

			case PaddingMode3.Pkcs1:
				useOaep = false;
				return;

			default:
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
		}
	}

	public byte[] EncryptWithDefaultPadding(byte[] keyData)
	{
		return WrapKeyDataInternal(keyData, HashSpec.Empty);
	}

	/// <summary>
	/// Only PKCS#1 v1.5 and PSS signatures are handled.
	/// </summary>
	bool ISignatureAlgorithm.CanHandleSignature(SignatureSpec options)
	{
		switch (options.KeyType)
		{
			case SignaturePaddingScheme.Pkcs1:
			case SignaturePaddingScheme.Pss:
				return true;

			default:
				return false;
		}
	}

	[System.Obsolete("This overload of VerifyHash method has been deprecated. Please use another overload instead.", false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public bool VerifySignatureLegacy(byte[] rgbHash, byte[] rgbSignature)
	{
		// The algorithm is guessed from the hash length through GetHashingAlgorithmOid.
		return VerifyHashPkcs1(rgbHash, GetHashingAlgorithmOid(rgbHash), rgbSignature);
	}

	bool ISignatureAlgorithm.VerifyHash(byte[] data, byte[] signature, SignatureSpec options)
	{
		return VerifySignatureDataInternal(data, signature, options);
	}

	private bool VerifySignatureDataInternal(byte[] data, byte[] signature, SignatureSpec options)
	{
		string hashingAlgorithmOid;
		switch (options.KeyType)
		{
			case SignaturePaddingScheme.Pkcs1:
				// For PKCS#1 the hash identifier is turned into a name, and ToObjectIdentifier
				// then resolves that name.
				hashingAlgorithmOid = options.SignatureHash.ToString();
				break;

			case SignaturePaddingScheme.Pss:
				var hashingAlgorithm = AlgorithmNames.ToHashAlgorithmId(options.SignatureHash);
				var maskGeneratorHashingAlgorithm = AlgorithmNames.ToHashAlgorithmId(options.DigestHash);
				var hashProvider = new HashComputer2(hashingAlgorithm);
				var maskGeneratorHashProvider = new HashComputer2(maskGeneratorHashingAlgorithm);
				// PSS uses separate hash identifiers for the message digest and MGF1, plus
				// options.OutputLength, and the signer calls back into this instance for the raw
				// RSA operations.
				var pss = new RsaPssSigner(hashProvider, new Mgf1(maskGeneratorHashProvider), options.OutputLength);
				return pss.Verify(this, data, signature);

			default:
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
		}
		return VerifyPkcs1Signature(this, data, hashingAlgorithmOid, signature);
	}

	[System.Obsolete("This method has been deprecated and should no longer be used.", false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public static bool VerifyWithRsa(System.Security.Cryptography.RSA provider, byte[] rgbHash, string oid, byte[] rgbSignature)
	{
		return VerifyPkcs1Signature(provider, rgbHash, oid, rgbSignature);
	}

	internal static bool VerifyPkcs1Signature(System.Security.Cryptography.RSA provider, byte[] rgbHash, string oid, byte[] rgbSignature)
	{
		// The name is resolved before the argument checks, so an unknown name throws even when the
		// other arguments are null.
		var objectIdentifier = ToObjectIdentifier(oid);

		if (rgbHash == null)
			throw new System.ArgumentNullException(StringLookup.GetString(76393));

		// The hash must fit the PKCS#1 overhead of 11 bytes, for example 245 bytes for a 2048-bit
		// key.
		var maxBlockSize = provider.KeySize / 8 - 11;
		if (rgbHash.Length > maxBlockSize)
			throw new System.ArgumentException(StringLookup.GetString(78045), StringLookup.GetString(76393));

		if (rgbSignature == null)
			throw new System.ArgumentNullException(StringLookup.GetString(76302));

		// verify
		var decryptedSignature = provider.EncryptValue(rgbSignature); // RSA - sign(a) = a^e mod n
		// The public operation recovers the padded block; lenient removal turns bad padding into a
		// false result.
		decryptedSignature = RemovePkcs1Padding(decryptedSignature, 1, false);

		if (decryptedSignature == null)
			return false;

		byte[] decryptedHash;
		// With an identifier, the block is decoded as a DigestInfo and its algorithm must match
		// exactly. Otherwise the whole payload is compared as the raw hash.
		if (objectIdentifier != null)
		{
			var digestInfo = new KeyAlgorithmInfo();
			Asn1DecodingStream.Decode(digestInfo, decryptedSignature);
			if (objectIdentifier.Value != digestInfo.Algorithm.Value)
			{
				// different algorithm
				return false;
			}

			decryptedHash = digestInfo.KeyData;
		}
		else
		{
			decryptedHash = decryptedSignature;
		}

		return IntegerValue.AreEqual(rgbHash, decryptedHash);
	}

	public bool VerifyHashPkcs1(byte[] hash, string oid, byte[] signature)
	{
		return VerifyPkcs1Signature(this, hash, oid, signature);
	}

	[System.Obsolete("This overload of SignHash method has been deprecated. Please use another overload instead.", false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public byte[] SignHashLegacy(byte[] rgbHash)
	{
		return SignHashPkcs1(rgbHash, GetHashingAlgorithmOid(rgbHash));
	}

	byte[] ISignatureAlgorithm.Sign(byte[] data, SignatureSpec options)
	{
		return SignDataInternal(data, options);
	}

	private byte[] SignDataInternal(byte[] data, SignatureSpec options)
	{
		string hashingAlgorithmOid;
		switch (options.KeyType)
		{
			case SignaturePaddingScheme.Pkcs1:
				hashingAlgorithmOid = options.SignatureHash.ToString();
				break;

			case SignaturePaddingScheme.Pss:
				var hashingAlgorithm = AlgorithmNames.ToHashAlgorithmId(options.SignatureHash);
				var maskGeneratorHashingAlgorithm = AlgorithmNames.ToHashAlgorithmId(options.DigestHash);
				var hashProvider = new HashComputer2(hashingAlgorithm);
				var maskGeneratorHashProvider = new HashComputer2(maskGeneratorHashingAlgorithm);
				var pss = new RsaPssSigner(hashProvider, new Mgf1(maskGeneratorHashProvider), options.OutputLength);
				return pss.Sign(this, data);

			default:
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(85029));
		}
		return CreatePkcs1Signature(this, data, hashingAlgorithmOid);
	}

	[System.Obsolete("This method has been deprecated and should no longer be used.", false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public static byte[] SignWithRsa(System.Security.Cryptography.RSA provider, byte[] rgbHash, string oid)
	{
		return CreatePkcs1Signature(provider, rgbHash, oid);
	}

	internal static byte[] CreatePkcs1Signature(System.Security.Cryptography.RSA provider, byte[] rgbHash, string oid)
	{
		if (rgbHash == null)
			throw new System.ArgumentNullException(StringLookup.GetString(76393));

		// Unlike verification, this checks the hash for null before resolving the name.
		var objectIdentifier = ToObjectIdentifier(oid);

		byte[] blockData;
		if (objectIdentifier == null)
		{
			blockData = rgbHash;
		}
		else
		{
			var digestInfo = new KeyAlgorithmInfo(objectIdentifier, rgbHash);
			blockData = DerWriter.Encode(digestInfo);
		}

		// The block size is the modulus length in bytes; CreatePaddedBlock throws if the hash or
		// DigestInfo leaves less than 8 filler bytes.
		var block = CreatePaddedBlock((provider.KeySize + 7) / 8, blockData, 1);

		// Signing applies the private exponent and throws if D is unknown. The result is
		// left-padded to the modulus length.
		return ByteArrayUtilities.PadLeft(provider.DecryptValue(block), (provider.KeySize + 7) / 8); // RSA - s(a) = a^d mod n
	}

	public byte[] SignHashPkcs1(byte[] hash, string oid)
	{
		return CreatePkcs1Signature(this, hash, oid);
	}

	/// <exclude />
	public bool VerifyDataPkcs1(byte[] data, System.Security.Cryptography.HashAlgorithm hashAlgorithm, byte[] signature)
	{
		// Hashes the data with the given algorithm and takes the identifier from its type, so only
		// the types recognized by GetHashingAlgorithmOid are accepted.
		if (data == null)
			throw new System.ArgumentNullException(StringLookup.GetString(20084));
		if (hashAlgorithm == null)
			throw new System.ArgumentNullException(StringLookup.GetString(76289));
		if (signature == null)
			throw new System.ArgumentNullException(StringLookup.GetString(11305));

		// compute hash
		var hash = hashAlgorithm.ComputeHash(data);

		// verify hash
		return VerifyHashPkcs1(hash, GetHashingAlgorithmOid(hashAlgorithm), signature);
	}

	/// <exclude />
	public byte[] SignDataPkcs1(byte[] data, System.Security.Cryptography.HashAlgorithm hashAlgorithm)
	{
		if (data == null)
			throw new System.ArgumentNullException(StringLookup.GetString(20084));
		if (hashAlgorithm == null)
			throw new System.ArgumentNullException(StringLookup.GetString(76289));

		// Same path as verification: the hash and the type-derived identifier go to SignHashPkcs1.
		var hash = hashAlgorithm.ComputeHash(data);

		return SignHashPkcs1(hash, GetHashingAlgorithmOid(hashAlgorithm));
	}

	/// <exclude />
	protected override void Dispose(bool disposing)
	{
	}

	/// <summary>
	/// Returns null rather than throwing for any name it does not handle, including when
	/// FeatureFlags2.ManagedRsaDisabled is set.
	/// </summary>
	internal static IKeyFactory GetKeyFactory(string name)
	{
		if (FeatureFlags2.ManagedRsaDisabled)
		{
			return null;
		}

		Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId algorithm;
		int keySize;
		// The name must parse as an RSA algorithm with a size inside the supported range.
		if (!AlgorithmNames.TryParseKeyAlgorithm(name, out algorithm, out keySize))
			return null;

		if (algorithm != Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.RSA)
			return null; // not RSA

		if (keySize < MinimumKeySizeBits || keySize > MaximumKeySizeBits)
			return null; // unsupported size

		return new RsaKeyFactory();
	}

	private class RsaKeyFactory : IKeyFactory
	{
		public IKeyAlgorithm CreatePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKeyInfo)
		{
			// Starts from a 1024-bit instance; ImportParameters then replaces the key size with
			// the modulus bit length.
			var parameters = privateKeyInfo.GetRsaParameters();
			// The default constructor runs the FeatureFlags2.ManagedRsaDisabled check.
			// GetKeyFactory returns a factory only when that flag is unset.
			var rsa = new ManagedRsa();
			rsa.ImportParameters(parameters);
			return rsa;
		}

		public IKeyAlgorithm CreatePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKeyInfo)
		{
			var parameters = publicKeyInfo.GetRsaParameters();
			var rsa = new ManagedRsa();
			rsa.ImportParameters(parameters);
			return rsa;
		}

		public IKeyAlgorithm CreateNewKey()
		{
			// Only existing keys can be loaded; this factory does not generate keys.
			throw new System.NotSupportedException(StringLookup.GetString(78070));
		}
	}
}
