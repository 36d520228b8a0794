using Rebex.Security.Cryptography.Asn1;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a SubjectPublicKeyInfo structure (https://www.ietf.org/rfc/rfc5280.txt, 4.1.2.7).
	/// </summary>
	[Serializable]
	public class PublicKeyInfo : PkcsBase, IAsn1Node
	{
		[NonSerialized]
		private AlgorithmIdentifier algorithm;
		[NonSerialized]
		private AlgorithmIdentifier algorithmResult;

		/// <summary>
		/// Set when the key must not be replaced by reading another one.
		/// </summary>
		[NonSerialized]
		private bool seen;

		/// <summary>
		/// Represents the public key.
		/// </summary>
		[NonSerialized]
		private BitStringNode publicKey = new BitStringNode();

        /// <summary>
        /// Initializes a new instance of the <see cref="PublicKeyInfo"/>
        /// class.
        /// </summary>
        public PublicKeyInfo()
        {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="PublicKeyInfo"/>
		/// class to the specified public key.
		/// </summary>
		/// <param name="key">A <see cref="RSAParameters"/> structure.</param>
		public PublicKeyInfo(RSAParameters key)
            : this(new RsaKeyParams(key))
        {
        }

        private PublicKeyInfo(RsaKeyParams key)
        {
            this.algorithm = new AlgorithmIdentifier(
                new ObjectIdentifier(StringLookup.GetString(11644)),
                new NullValue().EncodeToBytes());
            // The RSA key is stored as a DER-encoded structure inside the bit string, with 0
            // unused bits.
            this.publicKey = new BitStringNode(DerWriter.Encode(key), 0);
        }

		/// <summary>
		/// Initialises a new instance of the <see cref="PublicKeyInfo"/>
		/// class to the specified public key.
		/// </summary>
		/// <param name="key">A <see cref="DSAParameters" /> structure.</param>
		public PublicKeyInfo(DSAParameters key)
        {
            IntegerValue p = new IntegerValue(key.P, false);
            IntegerValue q = new IntegerValue(key.Q, false);
            IntegerValue g = new IntegerValue(key.G, false);
            IntegerValue y = new IntegerValue(key.Y, false);

            DsaParameterSet parameters = new DsaParameterSet(p, q, g);

            this.algorithm = new AlgorithmIdentifier(
                new ObjectIdentifier(StringLookup.GetString(11623)),
                DerWriter.Encode(parameters));
            // For DSA only Y goes into the bit string; P, Q and G are carried as the algorithm
            // parameters.
            this.publicKey = new BitStringNode(DerWriter.Encode(y), 0);
        }

        internal PublicKeyInfo(KeyBlob blob)
        {
            // Any blob algorithm without a known identifier is rejected before the point is
            // encoded.
            string publicKeyClrOid = AlgorithmNames.GetCurveOid(blob.Algorithm);
            if (publicKeyClrOid == null)
                throw new CryptographicException(StringLookup.GetString(11719));

            byte[] publicKeyAsDer = EcPointCodec.EncodePoint(blob, publicKeyClrOid);

            // The outer identifier is fixed, and the curve identifier found from the blob's
            // algorithm becomes its parameter.
            this.algorithm = AlgorithmIdentifier.FromSignatureOids((ObjectIdentifier)StringLookup.GetString(11737), (ObjectIdentifier)publicKeyClrOid);
            this.publicKey = new BitStringNode(publicKeyAsDer, 0);
        }

        internal PublicKeyInfo(AlgorithmIdentifier algorithm, byte[] publicKey)
        {
            this.algorithm = algorithm;
            this.publicKey = new BitStringNode(publicKey, 0);
        }

        internal PublicKeyInfo(AlgorithmIdentifier algorithm, BitStringNode publicKey)
        {
            this.algorithm = algorithm;
            this.publicKey = publicKey;
        }

		// verifies that "base" data containers were decoded
		private void CheckDataDecoded()
		{
			if (this.algorithm == null || this.publicKey == null)
				throw new CryptographicException(StringLookup.GetString(68173));
		}

		/// <summary>
		/// Returns the <see cref="AlgorithmIdentifier"/> structure
		/// that represents the algorithm of the public key.
		/// </summary>
		/// <value>A <see cref="AlgorithmIdentifier"/> object.</value>
		public AlgorithmIdentifier KeyAlgorithm
        {
            get
            {
                // return a cached copy of the algorithm
                if (this.algorithm == null)
                    return null;

                // The copy is made lazily and then reused, so callers who modify the returned
                // object never change the internal algorithm used for encoding.
                if (this.algorithmResult == null)
                    this.algorithmResult = this.algorithm.Copy();

                return this.algorithmResult;
            }
        }


		/// <summary>
		/// Returns a copy of the content of the public key bit string.
		/// </summary>
		/// <returns>byte[] containing the public key</returns>
		public byte[] GetKeyBytes()
        {
            this.CheckDataDecoded();
            // The content is cloned so that callers cannot alter the bytes that will later be
            // encoded.
            return (byte[])this.publicKey.Content.Clone();
        }

        /// <summary>
        /// Returns a copy of the content of the public key bit string.
        /// </summary>
        /// <returns>byte[] containing the public key</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("The GetPublicKey method has been deprecated. Please use ToBytes() method instead.")]
        [Browsable(false)]
        public byte[] GetPublicKeyLegacy()
        {
            return GetKeyBytes();
        }

        /// <summary>
        /// Returns public key as a DER-encoded SubjectPublicKeyInfo structure.
        /// </summary>
        /// <returns>
        /// A byte[] containing the DER-encoded SubjectPublicKeyInfo
        /// structure of the <see cref="PublicKeyInfo"/>.
        /// </returns>
        public byte[] ToBytes2()
        {
            return DerWriter.Encode(this);
        }

        /// <summary>
        /// Returns the DSA parameters.
        /// <para>
        /// Note: The public key must be a DSA key.
        /// </para>
        /// </summary>
        /// <returns>
        /// A copy of DSAParameters of the public key
        /// </returns>
        public DSAParameters GetDsaParameters()
        {
            this.CheckDataDecoded();
            if (this.algorithm.Oid.Value != StringLookup.GetString(11623))
                throw new CryptographicException(StringLookup.GetString(69993));

            DSAParameters keyParams = this.algorithm.GetDsaParameters();

            // add public key
            IntegerValue key = new IntegerValue();
            Asn1DecodingStream.Decode(key, this.publicKey.Content);
            keyParams.Y = key.Content;

            // Y is decoded from the bit string and placed into the parameters before
            // normalization, so the result includes the public value.
            return DsaAlgorithm.NormalizeParameters(keyParams);
        }

		/// <summary>
		/// Returns the <see cref="RSAParameters"/> that represents the public key.
		/// </summary>
		/// <returns>
		/// A copy of RSAParameters that represents the public key
		/// </returns>
		/// <remarks>
		/// This method returns <see cref="RSAParameters"/> with the <b>Modulus</b>
		/// and <b>Exponent</b> fields populated if the public key is an RSA key.
		/// </remarks>
		public RSAParameters GetRsaParameters()
        {
            this.CheckDataDecoded();
            if (this.algorithm.Oid.Value != StringLookup.GetString(11644))
                throw new CryptographicException(StringLookup.GetString(69909));

            RsaKeyParams key = new RsaKeyParams();
            Asn1DecodingStream.Decode(key, this.publicKey.Content);
            return key.GetParameters();
        }

        internal KeyBlob ToPrivateKeyInfo()
        {
            this.CheckDataDecoded();

            AsymmetricKeyAlgorithmId publicKeyOid = this.algorithm.GetAsymmetricKeyAlgorithmId();
            switch (publicKeyOid)
            {
                case AsymmetricKeyAlgorithmId.ECDsa:
                case AsymmetricKeyAlgorithmId.ECDH:
                    // One elliptic-curve identifier is rejected here before any attempt to decode
                    // the point.
                    if (this.algorithm.Oid.Value == StringLookup.GetString(20780))
                        throw new CryptographicException(StringLookup.GetString(69931));

                    byte[] derPublicKey = this.publicKey.Content;
                    KeyBlob blob = EcPointCodec.DecodePoint(derPublicKey);
                    blob.Algorithm = AlgorithmNames.GetCurveNameOf(this.algorithm);
                    return blob;
                default:
                    throw new CryptographicException(StringLookup.GetString(69889));
            }
        }

        /// <summary>
        /// Returns the length (in bits) of public key.
        /// </summary>
        /// <returns>
        /// Returns the key length
        /// </returns>
        public int GetKeySize()
        {
            this.CheckDataDecoded();
            // For RSA the size is the bit length of the modulus, and for DSA it is the bit length
            // of P; for example, a 256-byte modulus with its top bit set gives 2048.
            if (this.algorithm.Oid.Value == StringLookup.GetString(11644))
            {
                RSAParameters keyInfo = GetRsaParameters();
                return LargeInteger.FromUnsignedBytes(keyInfo.Modulus).BitLength();
            }
            if (this.algorithm.Oid.Value == StringLookup.GetString(11623))
            {
                var keyInfo = GetDsaParameters();
                return LargeInteger.FromUnsignedBytes(keyInfo.P).BitLength();
            }

            // Any other algorithm takes its size from the identifier it maps to, not from the key
            // bytes themselves.
            string oid = AlgorithmNames.GetAlgorithmOid(this.algorithm);
            if (oid == null)
                throw new CryptographicException(StringLookup.GetString(11719));

            return AlgorithmNames.GetKeySize(oid);
        }

        /// <summary>
        /// Returns the key algorithm enumeration value
        /// of the public key.
        /// </summary>
        /// <returns>
        /// The key algorithm value of the public key
        /// </returns>
        public Rebex.Security.Certificates.KeyAlgorithm GetKeyAlgorithm()
        {
            this.CheckDataDecoded();
            return this.algorithm.GetKeyAlgorithm();
        }

        internal string GetSignatureAlgorithmName()
        {
            this.CheckDataDecoded();

            AsymmetricKeyAlgorithmId algorithmId = this.algorithm.GetAsymmetricKeyAlgorithmId();
            string param;
            int keyLength;
            switch (algorithmId)
            {
                case AsymmetricKeyAlgorithmId.RSA:
                    keyLength = LargeInteger.FromUnsignedBytes(this.GetRsaParameters().Modulus).BitLength();
                    return AlgorithmNames.BuildSignatureName(algorithmId, null, keyLength, true);
                case AsymmetricKeyAlgorithmId.DSA:
                    keyLength = LargeInteger.FromUnsignedBytes(this.GetDsaParameters().P).BitLength();
                    return AlgorithmNames.BuildSignatureName(algorithmId, null, keyLength, true);
                case AsymmetricKeyAlgorithmId.ECDsa:
                case AsymmetricKeyAlgorithmId.ECDH:
                    param = AlgorithmNames.GetAlgorithmOid(this.algorithm);
                    // When no curve identifier can be resolved, a fixed fallback name is used, so
                    // the null check below never triggers for ECDsa or ECDH.
                    if (param == null)
                        param = StringLookup.GetString(20762);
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

		#region IAsn1Node implementation

		void IAsn1Node.WriteTag(Asn1Type type, bool indefinite, int length)
        {
            Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, indefinite);
        }

        IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool isDefinite, int structureIndex)
        {
            // Children are assigned by their position in the sequence: position 0 is the algorithm
            // and position 1 is the bit string; any further elements are ignored.
            switch (structureIndex)
            {
                case 0:
                    this.algorithm = new AlgorithmIdentifier();
                    return this.algorithm;
                case 1:
                    this.publicKey = new BitStringNode();
                    return this.publicKey;
                default:
                    return null;
            }
        }

        void IAsn1Node.WriteContent(byte[] input, int position, int length)
        {
        }

        void IAsn1Node.Close2()
        {
            // Decoding fails if either of the two required elements was missing from the input.
            if (this.algorithm == null)
                throw new CryptographicException(StringLookup.GetString(70094));

            if (this.publicKey == null)
                throw new CryptographicException(StringLookup.GetString(70118));
        }

        void IAsn1Node.Accept(DerWriter writer)
        {
            this.CheckDataDecoded();

            writer.WriteSequenceItems(new IAsn1Node[] { this.algorithm, this.publicKey });
        }

		#endregion

		#region other (internal) methods

		/// <summary>
		/// This method saves a public key into supplied stream in PEM format.
		/// </summary>
		/// <param name="ms">A stream to save the public key into.</param>
		/// <exception cref="ArgumentNullException">
		/// Exception is thrown if the supplied stream parameter is null.
		/// </exception>
		public void WriteTo(Stream ms)
		{
			if (ms == null)
				throw new ArgumentNullException(StringLookup.GetString(9072));

			byte[] derEncoded = DerWriter.Encode(this);

			StringBuilder builder = new StringBuilder();
			StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(70077), StringLookup.GetString(70927));
			// Each 48-byte slice encodes to exactly 64 Base64 characters, so every full line is 64
			// characters long; only the final slice may be shorter and carry padding.
			for (int i = 0; i < derEncoded.Length; i += 48) // 48 octets per line (64 characters + delimiter)
			{
				string temp = Convert.ToBase64String(derEncoded, i, Math.Min(48, derEncoded.Length - i));
				StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(8982), temp);
			}
			StringBuilderExtensions.AppendFormatted(builder, StringLookup.GetString(70077), StringLookup.GetString(70921));

			derEncoded = TextEncodings.AsciiEncoding.GetBytes(builder.ToString());

			ms.Write(derEncoded, 0, derEncoded.Length);
		}

		/// <summary>
		/// Saves a copy of this public key into the specified file in PEM format.
		/// </summary>
		/// <param name="fileName">Full path to a file where the key will be saved.</param>
		public void WriteToFile(string fileName)
		{
			if (fileName == null)
				throw new ArgumentNullException(StringLookup.GetString(38109));

			using (Stream s = FileHelper.CreateFile(fileName))
				WriteTo(s);
		}

        /// <summary>
        /// Loads the public key from a stream.
        /// </summary>
        /// <param name="input">
        /// The stream to read the key from.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Exception is thrown if the <paramref name="input"/> parameter
        /// is null.
        /// </exception>
        /// <exception cref="CryptographicException">
        /// The reading of the public key failed.
        /// </exception>
        public void ReadFrom(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException(StringLookup.GetString(29800));

            // Once LockAlgorithm has been called, any attempt to load another key fails instead of
            // silently replacing the existing one.
            if (this.seen)
                throw new CryptographicException(StringLookup.GetString(70050));

            // The whole key is read into a fixed 32767-byte buffer, until the stream ends or
            // the buffer is full.
            byte[] buffer = new byte[32767];
            int length = 0;
            int read;
            while (length < buffer.Length && (read = input.Read(buffer, length, buffer.Length - length)) > 0)
                length += read;
            // The input stream is closed here even though the caller supplied it, so the same
            // stream cannot be reused after this call.
            input.Close();

            // A read that fills the buffer exactly is rejected, because there is no way to tell
            // whether more input followed.
            if (length >= 32767)
                throw new CryptographicException(StringLookup.GetString(8549));
            if (length == 0)
                throw new CryptographicException(StringLookup.GetString(8467));

            PrivateKeyInfo.KeyFormat format;
            Rebex.Security.Certificates.KeyAlgorithm keyAlgorithm;
            string description;
            // DER input always starts with a SEQUENCE tag of 0x30; any other first byte is handed
            // to the text decoder, which returns the binary form and its detected format.
            if (buffer[0] != 0x30)
            {
                buffer = PrivateKeyInfo.DecodeText(buffer, length, out format, out keyAlgorithm, out description);
                length = buffer.Length;
            }
            else if (!PrivateKeyFormatDetector.TryDetect(buffer, length, out format, out keyAlgorithm, out description))
            {
                throw new CryptographicException(StringLookup.GetString(70213));
            }

            PublicKeyInfo info;
            switch (format)
            {
                case PrivateKeyInfo.KeyFormat.SubjectPublicKeyInfo:
                    info = new PublicKeyInfo();
                    Asn1DecodingStream.Decode(info, buffer, 0, length);
                    break;
                case PrivateKeyInfo.KeyFormat.RsaPublicKey:
                    if (keyAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.RSA)
                    {
                        RsaKeyParams rsaKey = new RsaKeyParams();
                        Asn1DecodingStream.Decode(rsaKey, buffer, 0, length);
                        info = new PublicKeyInfo(rsaKey);
                    }
                    else
                    {
                        throw new CryptographicException(StringLookup.GetString(70250));
                    }
                    break;
                default:
                    throw new CryptographicException(StringLookup.GetString(8467));
            }

            // One algorithm identifier read from the input is swapped for a different one with no
            // parameters; every other identifier is kept as decoded.
            if (info.algorithm.Oid.Value == StringLookup.GetString(83446))
                this.algorithm = new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(8308), (byte[])null);
            else
                this.algorithm = info.algorithm;

            // The cached copy handed out by KeyAlgorithm must be dropped so the next read reflects
            // the newly loaded algorithm.
            this.algorithmResult = null;
            this.publicKey = info.publicKey;
        }

        /// <summary>
        /// Loads the public key from the specified file.
        /// </summary>
        /// <param name="fileName">file name to load the key from</param>
        public void ReadFromFile(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException(StringLookup.GetString(38109));

            using (Stream stream = FileHelper.OpenForRead(fileName))
            {
                ReadFrom(stream);
            }
        }

        /// <summary>
        /// Prevents the key from being replaced by <see cref="ReadFrom"/>.
        /// </summary>
        internal void LockAlgorithm()
        {
            this.seen = true;
        }

        #endregion

        #region Serializable implementation

        internal override void SaveTo(SafeSerializer serializer)
        {
            // Despite their names, this method restores the object from its stored DER encoding,
            // while LoadFrom writes that encoding out.
            byte[] der = (byte[])serializer.GetValue(StringLookup.GetString(8531), typeof(byte[]));
            Asn1DecodingStream.Decode(this, der);
        }

        internal override void LoadFrom(SafeSerializer serializer)
        {
            byte[] der = DerWriter.Encode(this);
            serializer.AddValue(StringLookup.GetString(8531), der);
        }

        #endregion
    }
}
