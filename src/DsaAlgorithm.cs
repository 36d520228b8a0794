/*
 * Implements DSA signing and verification on LargeInteger values behind the platform DSA base
 * class and the library's key, signature and exporter interfaces. A key enters the fields only
 * through ImportParameters, which parses P, Q, G, J, X, Y and the seed and fills in J and Y when
 * they are absent. ExportParameters and the exporter members read the same fields back through
 * NormalizeParameters. CreateSignature and VerifySignature do the arithmetic, and the hash, data
 * and ISignatureAlgorithm members route to them. A nested factory builds instances from parsed key
 * info through ImportParameters.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class DsaAlgorithm : DSA, IKeyAlgorithm, ISignatureAlgorithm, IKeyExporter
{
	internal const int MinKeySize = 512;

	internal const int MaxKeySize = 8192;

	private LargeInteger p;

	private LargeInteger q;

	private LargeInteger g;

	private LargeInteger j;

	private int counter;

	private byte[] seed;

	private LargeInteger x;

	private LargeInteger y;

	/// <summary>
	/// The key name is a looked-up prefix followed by the current key size in bits.
	/// </summary>
	string IKeyAlgorithm.Name => StringLookup.GetString(97271) + KeySizeValue;

	AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId => AsymmetricKeyAlgorithmId.DSA;

	public override string SignatureAlgorithm => StringLookup.GetString(76080);

	public override string KeyExchangeAlgorithm => null;

	public DsaAlgorithm()
		: this(1024, null, fromFactory: false)
	{
	}

	public DsaAlgorithm(int keySize)
		: this(keySize, null, fromFactory: false)
	{
	}

	public DsaAlgorithm(int keySize, byte[] seed)
		: this(keySize, seed, fromFactory: false)
	{
	}

	internal DsaAlgorithm(bool fromFactory)
		: this(1024, null, fromFactory)
	{
	}

	/// <summary>
	/// The fromFactory flag is the only way past the DSA-disabled switch. The key size must lie
	/// between 512 and 8192 bits, and the seed array is stored by reference, not cloned.
	/// </summary>
	private DsaAlgorithm(int keySize, byte[] seed, bool fromFactory)
	{
		if (!fromFactory && FeatureFlags2.DsaDisabled)
		{
			throw new CryptographicException(StringLookup.GetString(76128));
		}
		this.seed = seed;
		if (keySize < 512 || keySize > 8192)
		{
			throw new ArgumentException(StringLookup.GetString(74443), StringLookup.GetString(87212));
		}
		KeySizeValue = keySize;
		base.LegalKeySizesValue = new KeySizes[1]
		{
			new KeySizes(512, 8192, 1)
		};
	}

	/// <summary>
	/// Both XML conversions throw NotSupportedException, so parameters move only through
	/// ImportParameters and ExportParameters.
	/// </summary>
	public override string ToXmlString(bool includePrivateParameters)
	{
		throw new NotSupportedException(StringLookup.GetString(76147));
	}

	public override void FromXmlString(string xmlString)
	{
		throw new NotSupportedException(StringLookup.GetString(76147));
	}

	[Obsolete("This method has been deprecated. Please use CryptoHelper.EncodeSignature instead.")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public static byte[] EncodeSignature(byte[] signature)
	{
		return FeatureFlags2.EncodeSignature(signature, KeyAlgorithm.DSA);
	}

	[Obsolete("This method has been deprecated. Please use CryptoHelper.DecodeSignature instead.")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public static byte[] DecodeSignature(byte[] signature)
	{
		return FeatureFlags2.DecodeSignature(signature, KeyAlgorithm.DSA);
	}

	/// <summary>
	/// P, Q and G must be present. G and Y then get P's byte length, and X gets Q's byte length, as
	/// both length arguments of ToFixedLength, whose failures are raised through the supplied
	/// exception factory.
	/// </summary>
	internal static DSAParameters NormalizeParameters(DSAParameters parameters)
	{
		if (parameters.P == null)
		{
			throw new CryptographicException(StringLookup.GetString(76229));
		}
		if (parameters.Q == null)
		{
			throw new CryptographicException(StringLookup.GetString(76271));
		}
		if (parameters.G == null)
		{
			throw new CryptographicException(StringLookup.GetString(76185));
		}
		int pLength = parameters.P.Length;
		int qLength = parameters.Q.Length;
		parameters.G = ByteArrayUtilities.ToFixedLength(parameters.G, pLength, pLength, FeatureFlags2.CreateCryptographicException);
		if (parameters.Y != null)
		{
			parameters.Y = ByteArrayUtilities.ToFixedLength(parameters.Y, pLength, pLength, FeatureFlags2.CreateCryptographicException);
		}
		if (parameters.X != null)
		{
			parameters.X = ByteArrayUtilities.ToFixedLength(parameters.X, qLength, qLength, FeatureFlags2.CreateCryptographicException);
		}
		if (parameters.J != null)
		{
			int jLength = parameters.J.Length;
			// The target length rounds J's length up to a multiple of four: for 5 bytes, (5 + 3) |
			// 3 = 11 and 11 - 3 = 8, while 8 stays 8 and 0 stays 0.
			parameters.J = ByteArrayUtilities.PadLeft(parameters.J, ((jLength + 3) | 3) - 3);
		}
		return parameters;
	}

	/// <summary>
	/// A key must have been imported, meaning P and Y are set. A public-only export leaves X and
	/// Seed null and Counter 0, and the seed is cloned so the caller gets its own array.
	/// </summary>
	public override DSAParameters ExportParameters(bool includePrivateParameters)
	{
		if (p == null)
		{
			throw new CryptographicException(StringLookup.GetString(76163));
		}
		if (y == null)
		{
			throw new CryptographicException(StringLookup.GetString(76163));
		}
		return NormalizeParameters(new DSAParameters
		{
			P = p.ToByteArray(false),
			Q = q.ToByteArray(false),
			G = g.ToByteArray(false),
			J = j.ToByteArray(false),
			Y = y.ToByteArray(false),
			X = (includePrivateParameters ? x.ToByteArray(false) : null),
			Seed = ((includePrivateParameters && seed != null) ? ((byte[])seed.Clone()) : null),
			Counter = (includePrivateParameters ? counter : 0)
		});
	}

	/// <summary>
	/// P, Q and G are required, together with at least one of Y or X.
	/// </summary>
	public override void ImportParameters(DSAParameters parameters)
	{
		if (parameters.P == null || parameters.Q == null || parameters.G == null)
		{
			throw new CryptographicException(StringLookup.GetString(76194));
		}
		if (parameters.Y == null && parameters.X == null)
		{
			throw new CryptographicException(StringLookup.GetString(76194));
		}
		p = LargeInteger.FromUnsignedBytes(parameters.P);
		q = LargeInteger.FromUnsignedBytes(parameters.Q);
		g = LargeInteger.FromUnsignedBytes(parameters.G);
		counter = parameters.Counter;
		// The key size comes from P's bit length, so a 1024-bit P gives 1024 whatever size the
		// constructor was given.
		KeySizeValue = p.BitLength();
		if (KeySizeValue < 512 || KeySizeValue > 8192)
		{
			throw new CryptographicException(StringLookup.GetString(76353), KeySizeValue.ToString(NumberFormatInfo.InvariantInfo));
		}
		// When J is missing or empty, it is derived as (P - 1) / Q.
		if (parameters.J == null || parameters.J.Length == 0)
		{
			j = (p - (LargeInteger)1) / q;
		}
		else
		{
			j = LargeInteger.FromUnsignedBytes(parameters.J);
		}
		if (parameters.X == null || parameters.X.Length == 0)
		{
			x = null;
		}
		else
		{
			x = LargeInteger.FromUnsignedBytes(parameters.X);
		}
		// A seed shorter than 20 bytes is dropped rather than kept.
		if (parameters.Seed != null && parameters.Seed.Length >= 20)
		{
			seed = (byte[])parameters.Seed.Clone();
		}
		else
		{
			seed = null;
		}
		// When only X is supplied, the public value is derived as Y = G^X mod P.
		if (parameters.Y != null)
		{
			y = LargeInteger.FromUnsignedBytes(parameters.Y);
		}
		else
		{
			y = g.ModPow(x, p);
		}
	}

	/// <summary>
	/// Throws until a key has been imported, then returns Y's unsigned bytes.
	/// </summary>
	internal byte[] GetPublicKeyBytes()
	{
		if (y == null)
		{
			throw new CryptographicException(StringLookup.GetString(76163));
		}
		return y.ToByteArray(false);
	}

	CspParameters IKeyExporter.GetCspParameters()
	{
		return null;
	}

	/// <summary>
	/// The public key info is built from a public-only export, so X, the seed and the counter are
	/// left out.
	/// </summary>
	PublicKeyInfo IKeyExporter.ExportPublicKey()
	{
		DSAParameters parameters = ExportParameters(includePrivateParameters: false);
		return new PublicKeyInfo(parameters);
	}

	PrivateKeyInfo IKeyExporter.GetPrivateKeyInfo(bool public_)
	{
		DSAParameters parameters = ExportParameters(includePrivateParameters: true);
		return new PrivateKeyInfo(parameters);
	}

	/// <summary>
	/// Only a 20-byte hash is accepted, and it is read as an unsigned integer h. A random k from
	/// RandomInRange between 1 and Q - 1 gives r = (G^k mod P) mod Q and s = k⁻¹(h + X·r) mod Q.
	/// </summary>
	public override byte[] CreateSignature(byte[] rgbHash)
	{
		if (rgbHash == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76393));
		}
		if (rgbHash.Length != 20)
		{
			throw new ArgumentException(StringLookup.GetString(76385));
		}
		LargeInteger h = LargeInteger.FromUnsignedBytes(rgbHash);
		LargeInteger k = LargeInteger.RandomInRange((LargeInteger)1, q - LargeInteger.One);
		LargeInteger r = g.ModPow(k, p).ModPositive(q);
		LargeInteger s = (k.ModInverse(q) * (h + x * r)).ModPositive(q);
		byte[] rBytes = r.ToByteArray(false);
		byte[] sBytes = s.ToByteArray(false);
		// The signature is r followed by s, each right-aligned in its 20-byte half so that leading
		// zeros come back: a 19-byte r is copied starting at offset 1.
		byte[] signature = new byte[40];
		Array.Copy(rBytes, 0, signature, 20 - rBytes.Length, rBytes.Length);
		Array.Copy(sBytes, 0, signature, 40 - sBytes.Length, sBytes.Length);
		return signature;
	}

	/// <summary>
	/// Null arguments throw, but a hash or signature of the wrong length only returns false.
	/// </summary>
	public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
	{
		if (rgbHash == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76393));
		}
		if (rgbSignature == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76302));
		}
		if (rgbHash.Length != 20)
		{
			return false;
		}
		if (rgbSignature.Length != 40)
		{
			return false;
		}
		byte[] rBytes = new byte[20];
		byte[] sBytes = new byte[20];
		Array.Copy(rgbSignature, 0, rBytes, 0, 20);
		Array.Copy(rgbSignature, 20, sBytes, 0, 20);
		LargeInteger r = LargeInteger.FromUnsignedBytes(rBytes);
		LargeInteger s = LargeInteger.FromUnsignedBytes(sBytes);
		// Both r and s must lie in [1, q-1].
		if (r == (LargeInteger)0 || s == (LargeInteger)0 || r >= q || s >= q)
		{
			return false;
		}
		// With w = s⁻¹ mod Q, u1 = h·w mod Q and u2 = r·w mod Q, the signature holds when (G^u1 ·
		// Y^u2 mod P) mod Q equals r.
		LargeInteger h = LargeInteger.FromUnsignedBytes(rgbHash);
		LargeInteger w = s.ModInverse(q);
		LargeInteger u1 = (h * w).ModPositive(q);
		LargeInteger u2 = (r * w).ModPositive(q);
		u1 = g.ModPow(u1, p);
		u2 = y.ModPow(u2, p);
		LargeInteger v = (u1 * u2).ModPositive(p).ModPositive(q);
		return v == r;
	}

	public byte[] SignHash(byte[] hash)
	{
		return CreateSignature(hash);
	}

	public bool VerifyHash(byte[] hash, byte[] signature)
	{
		return VerifySignature(hash, signature);
	}

	/// <summary>
	/// Hashes the data with the given algorithm and signs the digest. Because CreateSignature takes
	/// only 20 bytes, the algorithm must produce a 20-byte digest or the call throws.
	/// </summary>
	public byte[] SignData(byte[] data, HashAlgorithm hashAlgorithm)
	{
		if (data == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(20084));
		}
		if (hashAlgorithm == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76289));
		}
		byte[] rgbHash = hashAlgorithm.ComputeHash(data);
		return SignHash(rgbHash);
	}

	public bool VerifyData(byte[] data, HashAlgorithm hashAlgorithm, byte[] signature)
	{
		if (data == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(20084));
		}
		if (hashAlgorithm == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(76289));
		}
		byte[] rgbHash = hashAlgorithm.ComputeHash(data);
		return VerifyHash(rgbHash, signature);
	}

	/// <summary>
	/// Reports support only for SHA-1 combined with the default padding scheme.
	/// </summary>
	bool ISignatureAlgorithm.CanHandleSignature(SignatureSpec spec)
	{
		if (spec.SignatureHash != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1)
		{
			return false;
		}
		if (spec.KeyType != SignaturePaddingScheme.Default)
		{
			return false;
		}
		return true;
	}

	byte[] ISignatureAlgorithm.Sign(byte[] hash, SignatureSpec spec)
	{
		return CreateSignature(hash);
	}

	/// <summary>
	/// Unlike VerifySignature, an unsupported hash or padding here throws instead of returning
	/// false.
	/// </summary>
	bool ISignatureAlgorithm.VerifyHash(byte[] hash, byte[] signature, SignatureSpec spec)
	{
		if (spec.SignatureHash != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1)
		{
			throw new CryptographicException(StringLookup.GetString(83899));
		}
		if (spec.KeyType != SignaturePaddingScheme.Default)
		{
			throw new CryptographicException(StringLookup.GetString(76348));
		}
		return VerifySignature(hash, signature);
	}

	protected override void Dispose(bool disposing)
	{
	}

	/// <summary>
	/// Returns null rather than throwing when DSA is disabled, when the name does not parse or
	/// names another algorithm, and when the size lies outside 512 to 8192.
	/// </summary>
	internal static IKeyFactory CreateKeyFactory(string algorithmName)
	{
		if (FeatureFlags2.DsaDisabled)
		{
			return null;
		}
		AsymmetricKeyAlgorithmId algorithm;
		int keySize;
		if (!AlgorithmNames.TryParseKeyAlgorithm(algorithmName, out algorithm, out keySize))
		{
			return null;
		}
		if (algorithm != AsymmetricKeyAlgorithmId.DSA)
		{
			return null;
		}
		if (keySize < 512 || keySize > 8192)
		{
			return null;
		}
		return new DsaKeyFactory();
	}

	/// <summary>
	/// Builds keys by importing parsed parameters into a new default instance; ImportParameters
	/// then replaces the default size with P's bit length.
	/// </summary>
	private class DsaKeyFactory : IKeyFactory
	{
		public IKeyAlgorithm CreatePrivateKey(PrivateKeyInfo privateKey)
		{
			DSAParameters parameters = privateKey.GetDsaParameters();
			DsaAlgorithm dsa = new DsaAlgorithm();
			dsa.ImportParameters(parameters);
			return dsa;
		}

		public IKeyAlgorithm CreatePublicKey(PublicKeyInfo publicKey)
		{
			DSAParameters parameters = publicKey.GetDsaParameters();
			DsaAlgorithm dsa = new DsaAlgorithm();
			dsa.ImportParameters(parameters);
			return dsa;
		}

		/// <summary>
		/// No key generation is offered: creating a new key always throws.
		/// </summary>
		public IKeyAlgorithm CreateNewKey()
		{
			throw new NotSupportedException(StringLookup.GetString(76320));
		}
	}
}
