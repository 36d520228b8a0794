using Rebex.Security.Cryptography.Asn1;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a PKCS#8 PrivateKeyInfo structure (https://www.ietf.org/rfc/rfc5958.txt, 2): a
	/// version, the key algorithm, the private key octets and an optional public key, and loads
	/// and saves it in the private key file formats.
	/// </summary>
	public class PrivateKeyInfo : IAsn1Node
	{
		private const int ContextTag = 65536;

		/// <summary>
		/// Layouts of key data, as found by looking at the outer structure.
		/// </summary>
		internal enum KeyFormat
		{
			None,
			SubjectPublicKeyInfo,
			RsaPublicKey,
			Pkcs8,
			EncryptedPkcs8,
			Traditional,
			NewOpenSsh
		}

		private IntegerValue version = new IntegerValue();
		private AlgorithmIdentifier algorithm;
		private OctetStringValue privateKey;
		private BitStringNode publicKey;
		private AsymmetricKeyAlgorithmId? keyAlgorithmId;

		/// <summary>
		/// Initializes a new empty instance, to be filled by <see cref="Load(Stream, string)"/>.
		/// </summary>
		public PrivateKeyInfo()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PrivateKeyInfo"/> class to the specified
		/// RSA private key.
		/// </summary>
		public PrivateKeyInfo(RSAParameters key)
		{
			this.version = new IntegerValue(0);
			this.algorithm = new AlgorithmIdentifier(
				new ObjectIdentifier(StringLookup.GetString(11644)),
				new NullValue().EncodeToBytes());
			this.privateKey = new OctetStringValue(DerWriter.Encode(new RsaPrivateKey(key)));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PrivateKeyInfo"/> class to the specified
		/// DSA private key: P, Q and G go into the algorithm parameters, X into the private key.
		/// </summary>
		public PrivateKeyInfo(DSAParameters key)
		{
			if (key.X == null)
				throw new CryptographicException();

			DsaParameterSet parameters = new DsaParameterSet(
				new IntegerValue(key.P, false),
				new IntegerValue(key.Q, false),
				new IntegerValue(key.G, false));

			this.version = new IntegerValue(0);
			this.algorithm = new AlgorithmIdentifier(
				new ObjectIdentifier(StringLookup.GetString(11623)),
				DerWriter.Encode(parameters));
			this.privateKey = new OctetStringValue(DerWriter.Encode(new IntegerValue(key.X, false)));
		}

		/// <summary>
		/// Initializes a new instance from an EC private key structure; its curve becomes the
		/// parameter of the EC key algorithm identifier.
		/// </summary>
		internal PrivateKeyInfo(AlgorithmInfo key, AsymmetricKeyAlgorithmId keyAlgorithmId)
		{
			ObjectIdentifier curve = key.Curve;
			if (curve == null)
				throw new CryptographicException();

			this.version = new IntegerValue(0);
			this.algorithm = AlgorithmIdentifier.FromSignatureOids((ObjectIdentifier)StringLookup.GetString(11737), curve);
			this.privateKey = new OctetStringValue(DerWriter.Encode(key));
			this.keyAlgorithmId = keyAlgorithmId;
		}

		/// <summary>
		/// Initializes a new instance from the algorithm, the private key octets and an optional
		/// public key.
		/// </summary>
		internal PrivateKeyInfo(AlgorithmIdentifier algorithm, byte[] privateKey, byte[] publicKey, AsymmetricKeyAlgorithmId? keyAlgorithmId)
		{
			if (algorithm == null)
				throw new ArgumentNullException("algorithm");
			if (privateKey == null)
				throw new ArgumentNullException("privateKey");

			// Version 1 (OneAsymmetricKey) is the one that may carry the public key.
			this.version = new IntegerValue(publicKey != null ? 1 : 0);
			this.algorithm = algorithm;
			this.privateKey = new OctetStringValue(privateKey);
			if (publicKey != null)
				this.publicKey = new BitStringNode(publicKey, 0);
			this.keyAlgorithmId = keyAlgorithmId;
		}

		private void CheckDataDecoded()
		{
			if (this.algorithm == null || this.privateKey == null)
				throw new CryptographicException(StringLookup.GetString(68173));
		}

		/// <summary>
		/// Gets the algorithm of the private key.
		/// </summary>
		public AlgorithmIdentifier KeyAlgorithm
		{
			get
			{
				if (this.algorithm == null)
					return null;
				return this.algorithm.Copy();
			}
		}

		/// <summary>
		/// Sets which kind of key this is when the algorithm identifier alone does not tell (an EC
		/// key used for ECDSA or for ECDH).
		/// </summary>
		internal void SetKeyAlgorithm(AsymmetricKeyAlgorithmId keyAlgorithmId)
		{
			this.keyAlgorithmId = keyAlgorithmId;
		}

		private AsymmetricKeyAlgorithmId GetAsymmetricKeyAlgorithmId()
		{
			this.CheckDataDecoded();
			AsymmetricKeyAlgorithmId id = this.algorithm.GetAsymmetricKeyAlgorithmId();
			if (this.keyAlgorithmId.HasValue && (id == AsymmetricKeyAlgorithmId.ECDsa || id == AsymmetricKeyAlgorithmId.ECDH))
				return this.keyAlgorithmId.Value;
			return id;
		}

		/// <summary>
		/// Returns a copy of the private key octets (the content of the privateKey octet string).
		/// </summary>
		internal byte[] GetPrivateKeyBytes()
		{
			this.CheckDataDecoded();
			return (byte[])this.privateKey.Content.Clone();
		}

		/// <summary>
		/// Returns a copy of the public key carried next to the private key, or null.
		/// </summary>
		internal byte[] GetPublicKeyBytes()
		{
			this.CheckDataDecoded();
			if (this.publicKey == null)
				return null;
			return (byte[])this.publicKey.Content.Clone();
		}

		/// <summary>
		/// Returns the RSA parameters of the key, private fields included.
		/// </summary>
		public RSAParameters GetRsaParameters()
		{
			this.CheckDataDecoded();
			if (this.algorithm.Oid.Value != StringLookup.GetString(11644))
				throw new CryptographicException(StringLookup.GetString(69909));

			RsaPrivateKey key = new RsaPrivateKey();
			Asn1DecodingStream.Decode(key, this.privateKey.Content);
			return key.ToParameters();
		}

		/// <summary>
		/// Returns the DSA parameters of the key; Y is computed as G^X mod P.
		/// </summary>
		public DSAParameters GetDsaParameters()
		{
			this.CheckDataDecoded();
			if (this.algorithm.Oid.Value != StringLookup.GetString(11623))
				throw new CryptographicException(StringLookup.GetString(69993));

			DSAParameters keyParams = this.algorithm.GetDsaParameters();

			IntegerValue x = new IntegerValue();
			Asn1DecodingStream.Decode(x, this.privateKey.Content);
			keyParams.X = IntegerValue.GetCanonicalBytes(x.Content);

			LargeInteger p = LargeInteger.FromUnsignedBytes(keyParams.P);
			LargeInteger g = LargeInteger.FromUnsignedBytes(keyParams.G);
			keyParams.Y = g.ModPow(LargeInteger.FromUnsignedBytes(keyParams.X), p).ToByteArray(false);

			return DsaAlgorithm.NormalizeParameters(keyParams);
		}

		/// <summary>
		/// Returns the public key that belongs to this private key.
		/// </summary>
		internal PublicKeyInfo GetPublicKeyInfo()
		{
			this.CheckDataDecoded();
			switch (this.algorithm.GetAsymmetricKeyAlgorithmId())
			{
				case AsymmetricKeyAlgorithmId.RSA:
				{
					RSAParameters parameters = GetRsaParameters();
					RSAParameters publicParameters = new RSAParameters();
					publicParameters.Modulus = parameters.Modulus;
					publicParameters.Exponent = parameters.Exponent;
					return new PublicKeyInfo(publicParameters);
				}
				case AsymmetricKeyAlgorithmId.DSA:
				{
					DSAParameters parameters = GetDsaParameters();
					parameters.X = null;
					return new PublicKeyInfo(parameters);
				}
				case AsymmetricKeyAlgorithmId.ECDsa:
				case AsymmetricKeyAlgorithmId.ECDH:
				{
					byte[] point = GetPublicKeyBytes();
					if (point == null && this.algorithm.Oid.Value == StringLookup.GetString(11737))
					{
						AlgorithmInfo key = new AlgorithmInfo();
						Asn1DecodingStream.Decode(key, this.privateKey.Content);
						point = key.PublicKey.Content;
					}
					if (point == null || point.Length == 0)
						throw new CryptographicException();
					return new PublicKeyInfo(this.algorithm.Copy(), point);
				}
				default:
				{
					byte[] key = GetPublicKeyBytes();
					// The 64-byte EdDSA form is the 32-byte seed followed by the 32-byte public key.
					if (key == null && this.privateKey.Content.Length == 64)
						key = ByteArrayUtilities.Slice(this.privateKey.Content, 32, 32);
					if (key == null)
						throw new CryptographicException();
					return new PublicKeyInfo(this.algorithm.Copy(), key);
				}
			}
		}

		/// <summary>
		/// Returns the name of the key's signature algorithm, as used to find a key factory.
		/// </summary>
		internal string GetSignatureAlgorithmName()
		{
			AsymmetricKeyAlgorithmId algorithmId = GetAsymmetricKeyAlgorithmId();
			string param;
			int keyLength;
			switch (algorithmId)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					keyLength = LargeInteger.FromUnsignedBytes(GetRsaParameters().Modulus).BitLength();
					return AlgorithmNames.BuildSignatureName(algorithmId, null, keyLength, true);
				case AsymmetricKeyAlgorithmId.DSA:
					keyLength = LargeInteger.FromUnsignedBytes(GetDsaParameters().P).BitLength();
					return AlgorithmNames.BuildSignatureName(algorithmId, null, keyLength, true);
				case AsymmetricKeyAlgorithmId.ECDsa:
				case AsymmetricKeyAlgorithmId.ECDH:
					param = AlgorithmNames.GetAlgorithmOid(this.algorithm);
					break;
				case AsymmetricKeyAlgorithmId.EdDsa:
					return StringLookup.GetString(97162);
				default:
					throw new CryptographicException(StringLookup.GetString(11984));
			}

			if (param == null)
				throw new CryptographicException(StringLookup.GetString(11719));

			return AlgorithmNames.BuildSignatureName(algorithmId, param, 0, true);
		}

		/// <summary>
		/// The SSH key type name of the key, or null for keys SSH has no name for.
		/// </summary>
		internal string SshKeyType
		{
			get
			{
				switch (GetAsymmetricKeyAlgorithmId())
				{
					case AsymmetricKeyAlgorithmId.RSA:
						return StringLookup.GetString(22367);
					case AsymmetricKeyAlgorithmId.DSA:
						return StringLookup.GetString(22374);
					case AsymmetricKeyAlgorithmId.EdDsa:
						return StringLookup.GetString(22495);
					case AsymmetricKeyAlgorithmId.ECDsa:
					case AsymmetricKeyAlgorithmId.ECDH:
						string curve = AlgorithmNames.GetAlgorithmOid(this.algorithm);
						if (curve == StringLookup.GetString(20762))
							return StringLookup.GetString(22483);
						if (curve == StringLookup.GetString(20742))
							return StringLookup.GetString(22527);
						if (curve == StringLookup.GetString(20793))
							return StringLookup.GetString(22507);
						return null;
					default:
						return null;
				}
			}
		}

		#region Loading and saving

		/// <summary>
		/// Loads the private key from a stream in any of the supported formats.
		/// </summary>
		/// <param name="input">The stream to read the key from.</param>
		/// <param name="password">The password of an encrypted key, or null.</param>
		public void Load(Stream input, string password)
		{
			if (input == null)
				throw new ArgumentNullException("input");

			MemoryStream buffer = new MemoryStream();
			byte[] block = new byte[4096];
			int n;
			while ((n = input.Read(block, 0, block.Length)) > 0)
				buffer.Write(block, 0, n);

			Load(buffer.ToArray(), password);
		}

		/// <summary>
		/// Loads the private key from its encoded form: PKCS#8 (plain or encrypted), a traditional
		/// RSA or DSA key, or an OpenSSH key, either binary or as armored text.
		/// </summary>
		/// <param name="data">The encoded key.</param>
		/// <param name="password">The password of an encrypted key, or null.</param>
		public void Load(byte[] data, string password)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (data.Length == 0)
				throw new CryptographicException(StringLookup.GetString(8467));

			KeyFormat format;
			Rebex.Security.Certificates.KeyAlgorithm keyAlgorithm;
			string description;
			if (data[0] != 0x30)
			{
				data = DecodeText(data, data.Length, out format, out keyAlgorithm, out description);
			}
			else if (!PrivateKeyFormatDetector.TryDetect(data, data.Length, out format, out keyAlgorithm, out description))
			{
				throw new CryptographicException(StringLookup.GetString(70213));
			}

			PrivateKeyInfo info;
			switch (format)
			{
				case KeyFormat.Pkcs8:
					info = new PrivateKeyInfo();
					Asn1DecodingStream.Decode(info, data);
					break;
				case KeyFormat.EncryptedPkcs8:
					EncryptedPrivateKeyInfo encrypted = new EncryptedPrivateKeyInfo();
					Asn1DecodingStream.Decode(encrypted, data);
					info = new PrivateKeyInfo();
					Asn1DecodingStream.Decode(info, encrypted.Decrypt(password));
					break;
				case KeyFormat.Traditional:
					if (keyAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.RSA)
					{
						RsaPrivateKey rsaKey = new RsaPrivateKey();
						Asn1DecodingStream.Decode(rsaKey, data);
						info = new PrivateKeyInfo(rsaKey.ToParameters());
					}
					else if (keyAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.DSA)
					{
						DsaPrivateKey dsaKey = new DsaPrivateKey();
						Asn1DecodingStream.Decode(dsaKey, data);
						info = new PrivateKeyInfo(dsaKey.ToDsaParameters());
					}
					else
					{
						throw new CryptographicException(StringLookup.GetString(70250));
					}
					break;
				case KeyFormat.NewOpenSsh:
					info = new OpenSshKeyCodec().ImportPrivateKey(data, password);
					break;
				default:
					throw new CryptographicException(StringLookup.GetString(8467));
			}

			this.version = info.version;
			this.algorithm = info.algorithm;
			this.privateKey = info.privateKey;
			this.publicKey = info.publicKey;
			this.keyAlgorithmId = info.keyAlgorithmId;
		}

		/// <summary>
		/// Saves the private key into a stream. Only PrivateKeyFormat.RawPkcs8 is written (encrypted
		/// with AES-256 when a password is given); any other format throws NotSupportedException.
		/// </summary>
		/// <param name="output">The stream to write the key to.</param>
		/// <param name="password">The password to encrypt the key with, or null.</param>
		/// <param name="format">The format to write.</param>
		public void Save(Stream output, string password, PrivateKeyFormat format)
		{
			if (output == null)
				throw new ArgumentNullException("output");
			this.CheckDataDecoded();

			if (format != PrivateKeyFormat.RawPkcs8)
				throw new NotSupportedException();

			byte[] data;
			if (password == null)
			{
				data = DerWriter.Encode(this);
			}
			else
			{
				ObjectIdentifier cipher = new ObjectIdentifier(AlgorithmNames.GetSymmetricAlgorithmName(SymmetricKeyAlgorithmId.AES, 256));
				data = DerWriter.Encode(new EncryptedPrivateKeyInfo(this, password, cipher));
			}

			output.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Decodes armored text into the binary key it holds and finds the key's format.
		/// </summary>
		internal static byte[] DecodeText(byte[] data, int length, out KeyFormat format, out Rebex.Security.Certificates.KeyAlgorithm keyAlgorithm, out string description)
		{
			string headers;
			byte[] decoded;
			try
			{
				decoded = PemEncoding.DecodeArmoredWithLabel(data, length, out description, out headers);
			}
			catch (FormatException ex)
			{
				throw new CryptographicException(ex.Message, ex);
			}

			// Header lines mark a key encrypted by the legacy text format, which is not supported.
			if (headers != null)
				throw new CryptographicException(StringLookup.GetString(8467));

			if (decoded.Length > 0 && decoded[0] == 0x30)
			{
				string name;
				if (!PrivateKeyFormatDetector.TryDetect(decoded, decoded.Length, out format, out keyAlgorithm, out name))
					throw new CryptographicException(StringLookup.GetString(70213));
				return decoded;
			}

			byte[] magic = TextEncodings.AsciiEncoding.GetBytes(StringLookup.GetString(79554));
			bool isOpenSsh = decoded.Length >= magic.Length;
			for (int i = 0; isOpenSsh && i < magic.Length; i++)
				isOpenSsh = decoded[i] == magic[i];
			if (isOpenSsh)
			{
				format = KeyFormat.NewOpenSsh;
				keyAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.Unsupported;
				return decoded;
			}

			throw new CryptographicException(StringLookup.GetString(70213));
		}

		/// <summary>
		/// Removes block padding (each padding byte holds the padding length, 1 to blockSize) from
		/// decrypted data.
		/// </summary>
		internal static byte[] RemovePadding(byte[] data, int length, int blockSize)
		{
			if (length == 0 || length % blockSize != 0)
				throw new CryptographicException();

			int padding = data[length - 1];
			if (padding < 1 || padding > blockSize)
				throw new CryptographicException();

			for (int i = length - padding; i < length; i++)
			{
				if (data[i] != padding)
					throw new CryptographicException();
			}

			return ByteArrayUtilities.Slice(data, 0, length - padding);
		}

		/// <summary>
		/// Decrypts data with the cipher under the given key and IV; without a cipher the data is
		/// returned as it is.
		/// </summary>
		internal static byte[] Decrypt(byte[] data, byte[] key, byte[] iv, SymmetricCryptoSettings cipher)
		{
			if (cipher == null)
				return data;

			cipher.SetKey(key);
			cipher.SetIv(iv);
			cipher.Padding = PaddingMode.None;
			using (ICryptoTransform decryptor = cipher.CreateDecryptor())
			{
				return decryptor.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Encrypts data with the cipher under the given key and IV; without a cipher the data is
		/// returned as it is.
		/// </summary>
		internal static byte[] Encrypt(byte[] data, byte[] key, byte[] iv, SymmetricCryptoSettings cipher)
		{
			if (cipher == null)
				return data;

			cipher.SetKey(key);
			cipher.SetIv(iv);
			cipher.Padding = PaddingMode.None;
			using (ICryptoTransform encryptor = cipher.CreateEncryptor())
			{
				return encryptor.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Reads a blob prefixed by its 4-byte big-endian length.
		/// </summary>
		internal static byte[] ReadBlob(BinaryReader reader)
		{
			byte[] lengthBytes = reader.ReadBytes(4);
			if (lengthBytes.Length != 4)
				throw new CryptographicException();
			int length = (lengthBytes[0] << 24) | (lengthBytes[1] << 16) | (lengthBytes[2] << 8) | lengthBytes[3];
			return reader.ReadBytes(length);
		}

		#endregion

		#region IAsn1Node implementation

		void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
		{
			// Children by position: version, algorithm, private key octets. The attributes ([0])
			// are skipped, and the public key ([1]) is an implicitly tagged bit string.
			switch (index)
			{
				case 0:
					this.version = new IntegerValue();
					return this.version;
				case 1:
					this.algorithm = new AlgorithmIdentifier();
					return this.algorithm;
				case 2:
					this.privateKey = new OctetStringValue();
					return this.privateKey;
				case ContextTag + 1:
					this.publicKey = new BitStringNode();
					return new Asn1TaggedNode(this.publicKey, 1, Asn1Type.BitString);
				default:
					return null;
			}
		}

		void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.Close2()
		{
			if (this.algorithm == null)
				throw new CryptographicException(StringLookup.GetString(70094));
			if (this.privateKey == null)
				throw new CryptographicException(StringLookup.GetString(70118));
		}

		void IAsn1Node.Accept(DerWriter writer)
		{
			this.CheckDataDecoded();

			if (this.publicKey != null)
				writer.WriteSequenceItems(this.version, this.algorithm, this.privateKey, new Asn1TaggedNode(this.publicKey, 1, Asn1Type.BitString));
			else
				writer.WriteSequenceItems(this.version, this.algorithm, this.privateKey);
		}

		#endregion
	}
}
