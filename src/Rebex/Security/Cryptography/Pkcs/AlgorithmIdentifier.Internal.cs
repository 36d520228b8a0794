/*
 * Models a DER algorithm identifier: an object identifier plus an optional raw parameter element.
 * It can be built from caller values, from symmetric cipher settings, from signature or hash
 * choices, or by the ASN.1 decoder filling it through the IAsn1Node callbacks. The decoder calls
 * AddChild with index 0 and 1 to create the OID and parameter nodes, then Close2 to check that an
 * OID arrived, and Accept writes them back as a sequence. Query methods compare the OID string
 * against string-table entries to classify it as a hash, key, signature or encryption algorithm.
 * Some of them also decode the stored parameter bytes into padding, IV or key-size settings.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// ASN.1 algorithm identifier, represents a combination of an algorithm
	/// identifier (OID) and extra parameters.
	/// </summary>
	public class AlgorithmIdentifier : IAsn1Node
	{
		#region Private fields

		/// <summary>
		/// Non-null after every constructor. Close2 rechecks it after decoding, and all the
		/// classifying methods read _algorithm.Oid.Value.
		/// </summary>
		private Asn1Oid _algorithm;
		/// <summary>
		/// Null means the parameters element is absent. Accept then writes a one-item sequence, and
		/// Parameters reports an empty array.
		/// </summary>
		private ContentNode _parameters;
		/// <summary>
		/// Cache filled by the first read of Parameters and reused afterwards, so repeated reads
		/// return the same array instance.
		/// </summary>
		private byte[] _parametersClone;

		#endregion Private fields

		#region Constructors

		/// <summary>
		/// Shares the OID node but clones the parameter bytes into a fresh ContentNode, so the two
		/// instances never share a parameter buffer. The cache field is not carried over and is
		/// rebuilt on the copy's first read.
		/// </summary>
		private AlgorithmIdentifier(AlgorithmIdentifier identifier)
		{
			_algorithm = identifier._algorithm;
			if (identifier._parameters != null)
			{
				_parameters = new ContentNode((byte[])identifier._parameters.Data.Clone());
			}
		}


		/// <summary>
		/// Returns an instance whose parameter bytes are independent of this one, so changes to
		/// either buffer do not reach the other.
		/// </summary>
		internal AlgorithmIdentifier Copy()
		{
			return new AlgorithmIdentifier(this);
		}


		/// <summary>
		/// Creates a new algorithm identifier with the given OID and optional parameters.
		/// </summary>
		public AlgorithmIdentifier(ObjectIdentifier oid)
			: this(oid, null)
		{
		}

		/// <summary>
		/// Creates a new algorithm identifier with the given OID and optional parameters.
		/// </summary>
		public AlgorithmIdentifier(ObjectIdentifier oid, byte[] parameters)
		{
			// A null OID is rejected up front. A null parameters array means no parameters element
			// at all, which is not the same as an encoded ASN.1 NULL.
			if (oid == null)
				throw new ArgumentNullException(StringLookup.GetString(95754));

			_algorithm = new Asn1Oid(oid);
			if (parameters != null)
			{
				_parameters = new ContentNode();
				// The parameter bytes must form one ASN.1 element that the decoder accepts. Any
				// decode failure is rethrown as ArgumentException, with the original kept as the
				// inner exception.
				try
				{
					Asn1DecodingStream.Decode(_parameters, parameters);
				}
				catch (Exception ex)
				{
					throw new ArgumentException(StringLookup.GetString(80837), StringLookup.GetString(58776), ex);
				}
			}
		}


		/// <summary>
		/// Starting state before the decoder fills the node. _parameters stays null, so a sequence
		/// holding only an OID decodes to an identifier without parameters.
		/// </summary>
		internal AlgorithmIdentifier()
		{
			_algorithm = new Asn1Oid();
		}


		/// <summary>
		/// Returns the zero-based position of value in values, or -1 if it is absent. With one
		/// candidate, a result of 0 just means equality. Example: IndexOf(192, 128, 192, 256)
		/// returns 1.
		/// </summary>
		private static int IndexOf(int value, params int[] values)
		{
			for (int i = 0; i < values.Length; i++)
			{
				if (value == values[i])
					return i;
			}

			return -1;
		}


		/// <summary>
		/// Chooses the OID from the algorithm, block size and key size. Any combination not listed
		/// leaves oid null and ends in CryptographicException. The encoded parameters carry the IV,
		/// plus the key size for ArcTwo.
		/// </summary>
		internal AlgorithmIdentifier(SymmetricCryptoSettings settings)
		{
			string oid = null;
			switch (settings.AlgorithmId)
			{
				case SymmetricKeyAlgorithmId.TripleDES:
					// TripleDES is accepted only with a 64-bit block and a 192-bit key.
					if (IndexOf(settings.BlockSize, 64) == 0 && IndexOf(settings.KeySize, 192) == 0)
						oid = StringLookup.GetString(11692);
					break;

				case SymmetricKeyAlgorithmId.DES:
					if (IndexOf(settings.BlockSize, 64) == 0 && IndexOf(settings.KeySize, 64) == 0)
						oid = StringLookup.GetString(11861);
					break;

				case SymmetricKeyAlgorithmId.AES:
					// AES requires a 128-bit block, and the key size picks one of three OIDs.
					// Example: KeySize 256 gives index 2 and the third entry. KeySize 160 gives
					// -1, no case matches, and oid stays null.
					if (IndexOf(settings.BlockSize, 128) == 0)
					{
						switch (IndexOf(settings.KeySize, 128, 192, 256))
						{
							case 0:
								oid = StringLookup.GetString(82285);
								break;

							case 1:
								oid = StringLookup.GetString(82198);
								break;

							case 2:
								oid = StringLookup.GetString(82238);
								break;
						}
					}
					break;

				case SymmetricKeyAlgorithmId.ArcTwo:
					// ArcTwo checks only the block size, so any key size passes here.
					if (IndexOf(settings.BlockSize, 64) == 0)
						oid = StringLookup.GetString(11844);
					break;
			}

			if (oid == null)
				throw new CryptographicException(StringLookup.GetString(66921));

			byte[] parameters;
			// Compares against the same entry assigned in the ArcTwo case, so only that algorithm
			// encodes a KeySizeNode; the others store the IV alone.
			if (oid == StringLookup.GetString(11844))
			{
				int keySize = settings.EffectiveKeySize;
				// An effective key size of 0 falls back to the key size itself. Example:
				// EffectiveKeySize 0 with KeySize 128 encodes 128.
				if (keySize == 0)
					keySize = settings.KeySize;
				parameters = DerWriter.Encode(new KeySizeNode(keySize, settings.GetIv()));
			}
			else
			{
				// All other accepted algorithms store the IV as an encoded octet string.
				parameters = new OctetStringValue(settings.GetIv()).EncodeToBytes();
			}

			_algorithm = new Asn1Oid(oid);
			_parameters = new ContentNode();
			// The encoded bytes are decoded back into a ContentNode, so _parameters holds the same
			// form that a parsed identifier would hold.
			Asn1DecodingStream.Decode(_parameters, parameters);
		}

		#endregion Constructors

		#region Public properties

		public ObjectIdentifier Oid
		{
			get { return _algorithm.Oid; }
		}


		/// <summary>
		/// Hands out the cached array rather than a new copy on each call. Changing its contents
		/// alters what later reads see, but not _parameters or the encoded output.
		/// </summary>
		public byte[] Parameters
		{
			get
			{
				if (_parametersClone == null)
				{
					if (_parameters == null)
						_parametersClone = new byte[0];
					else
						_parametersClone = (byte[])_parameters.Data.Clone();
				}

				return _parametersClone;
			}
		}

		#endregion Public properties

		#region Internal methods

		/// <summary>
		/// Accepts three cipher OIDs. For the first, the second OID is encoded and stored as the
		/// parameter. For the other two, the second OID must equal the first and no parameters are
		/// written. Any other cipher OID throws CryptographicException.
		/// </summary>
		internal static AlgorithmIdentifier FromSignatureOids(ObjectIdentifier cipher, ObjectIdentifier prfAlgorithm)
		{
			string value = cipher.Value;
			byte[] parameters;
			if (value == StringLookup.GetString(11737))
			{
				parameters = prfAlgorithm.Encode(true);
			}
			else if (value == StringLookup.GetString(8308) || value == StringLookup.GetString(20780))
			{
				if (prfAlgorithm.Value != cipher.Value)
					throw new CryptographicException(StringLookup.GetString(80874));
				parameters = null;
			}
			else
			{
				throw new CryptographicException(StringLookup.GetString(82247));
			}

			return new AlgorithmIdentifier(cipher, parameters);
		}


		/// <summary>
		/// Dispatches on the key's algorithm family. For ECDsa, the key identifier's OID string is
		/// passed on as the curve; it becomes the signature parameter and can supply the default
		/// hash.
		/// </summary>
		internal static AlgorithmIdentifier CreateForSignature(AlgorithmIdentifier algorithm, SignatureHashAlgorithm? digestAlgorithm)
		{
			AsymmetricKeyAlgorithmId keyAlgorithm = algorithm.GetAsymmetricKeyAlgorithmId();
			switch (keyAlgorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					return CreateRsaSignature(digestAlgorithm);

				case AsymmetricKeyAlgorithmId.DSA:
					return CreateDsaSignature(digestAlgorithm);

				case AsymmetricKeyAlgorithmId.ECDsa:
					string curve = AlgorithmNames.GetAlgorithmOid(algorithm);
					return CreateWithHash(curve, digestAlgorithm);

				default:
					throw new CryptographicException(
						StringLookup.GetString(80792) +
						AlgorithmNames.GetKeyAlgorithmName(keyAlgorithm) + StringLookup.GetString(93060));
			}
		}

		#region Keys (AlgorithmIdentifier)

		/// <summary>
		/// For the first key name, the signature algorithm string is passed to CreateWithHash as
		/// the curve. For the second, only SHA512 or no hash is allowed, and the result has no
		/// parameters element.
		/// </summary>
		internal static AlgorithmIdentifier CreateFromNames(string keyAlgorithm, string signatureAlgorithm, SignatureHashAlgorithm? digestAlgorithmId)
		{
			if (keyAlgorithm == StringLookup.GetString(11737))
				return CreateWithHash(signatureAlgorithm, digestAlgorithmId);
			if (keyAlgorithm == StringLookup.GetString(8308))
			{
				if (digestAlgorithmId.HasValue && digestAlgorithmId != SignatureHashAlgorithm.SHA512)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(80828), digestAlgorithmId, StringLookup.GetString(80805));
				return new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(8308), null);
			}

			throw new CryptographicException(
				StringLookup.GetString(80792) + AlgorithmNames.GetKeyAlgorithmNameOf(keyAlgorithm) +
				StringLookup.GetString(93060));
		}


		/// <summary>
		/// A null hash defaults to SHA256. Every result carries an encoded ASN.1 NULL as its
		/// parameter.
		/// </summary>
		internal static AlgorithmIdentifier CreateRsaSignature(SignatureHashAlgorithm? algorithm)
		{
			string id;
			switch (algorithm ?? SignatureHashAlgorithm.SHA256)
            {
                case SignatureHashAlgorithm.MD5:
                    id = StringLookup.GetString(81965);
                    break;

                case SignatureHashAlgorithm.SHA1:
                    id = StringLookup.GetString(82136);
                    break;

                case SignatureHashAlgorithm.SHA256:
                    id = StringLookup.GetString(82157);
                    break;

                case SignatureHashAlgorithm.SHA384:
                    id = StringLookup.GetString(82071);
                    break;

                case SignatureHashAlgorithm.SHA512:
                    id = StringLookup.GetString(82049);
                    break;

                case SignatureHashAlgorithm.SHA224:
                    id = StringLookup.GetString(82115);
                    break;

                // Hashes outside the six listed, such as MD4, are rejected with an
                // argument-out-of-range exception.
                default:
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(80828), algorithm, StringLookup.GetString(80805));
			}
			return new AlgorithmIdentifier((ObjectIdentifier)id, new NullValue().EncodeToBytes());
		}


		/// <summary>
		/// A null hash defaults to SHA1, which is also the only value accepted. The identifier has
		/// no parameters element, unlike the RSA variants.
		/// </summary>
		internal static AlgorithmIdentifier CreateDsaSignature(SignatureHashAlgorithm? algorithm)
		{
			switch (algorithm ?? SignatureHashAlgorithm.SHA1)
			{
				case SignatureHashAlgorithm.SHA1:
					return new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(82091));

				default:
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(80828), algorithm, StringLookup.GetString(80805));
			}
		}


		/// <summary>
		/// A null hash is resolved from the curve through AlgorithmNames. The curve string is then
		/// encoded as an OID and stored as the parameter, so it must be a valid OID value.
		/// </summary>
		internal static AlgorithmIdentifier CreateWithHash(string curve, SignatureHashAlgorithm? algorithm)
		{
			string oid;
			switch (algorithm ?? AlgorithmNames.GetSignatureHashAlgorithm(curve))
            {
                case SignatureHashAlgorithm.SHA1:
                    oid = StringLookup.GetString(82265);
                    break;

                case SignatureHashAlgorithm.SHA224:
                    oid = StringLookup.GetString(83587);
                    break;

                case SignatureHashAlgorithm.SHA256:
                    oid = StringLookup.GetString(11541);
                    break;

                case SignatureHashAlgorithm.SHA384:
                    oid = StringLookup.GetString(11521);
                    break;

                case SignatureHashAlgorithm.SHA512:
                    oid = StringLookup.GetString(11565);
                    break;

                default:
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(80828), algorithm, StringLookup.GetString(80805));
			}

			var parameters = new ObjectIdentifier(curve).Encode(true);
			return new AlgorithmIdentifier((ObjectIdentifier)oid, parameters);
		}

        #endregion Keys (AlgorithmIdentifier)


        /// <summary>
        /// Hash identifiers carry an encoded NULL parameter. Unlisted ids return null instead of
        /// throwing, so callers must check the result.
        /// </summary>
        internal static AlgorithmIdentifier ForHashAlgorithm(HashingAlgorithmId algorithmId)
        {
            string algorithmOid;
            switch (algorithmId)
            {
                case HashingAlgorithmId.MD4:
                    algorithmOid = StringLookup.GetString(83862);
                    break;

                case HashingAlgorithmId.MD5:
                    algorithmOid = StringLookup.GetString(83949);
                    break;

                case HashingAlgorithmId.SHA1:
                    algorithmOid = StringLookup.GetString(83625);
                    break;

                case HashingAlgorithmId.SHA224:
                    algorithmOid = StringLookup.GetString(83792);
                    break;

                case HashingAlgorithmId.SHA256:
                    algorithmOid = StringLookup.GetString(83818);
                    break;

                case HashingAlgorithmId.SHA384:
                    algorithmOid = StringLookup.GetString(83769);
                    break;

                case HashingAlgorithmId.SHA512:
                    algorithmOid = StringLookup.GetString(83923);
                    break;

                default:
                    return null;
            }

            return new AlgorithmIdentifier((ObjectIdentifier)algorithmOid, new NullValue().EncodeToBytes());
        }
        

        /// <summary>
        /// Each hash group matches several OIDs, both the plain hash OID and signature OIDs that
        /// embed that hash. Comparison is by string value.
        /// </summary>
        internal SignatureHashAlgorithm GetSignatureHashAlgorithm()
        {
            string oid = _algorithm.Oid.Value;
            if (oid != null)
            {
                if (oid == StringLookup.GetString(83862) || oid == StringLookup.GetString(66661))
                    return SignatureHashAlgorithm.MD4;

                if (oid == StringLookup.GetString(83949) || oid == StringLookup.GetString(81965))
                    return SignatureHashAlgorithm.MD5;

                if (oid == StringLookup.GetString(83625) || oid == StringLookup.GetString(82136) ||
                    oid == StringLookup.GetString(82091) || oid == StringLookup.GetString(82265))
                    return SignatureHashAlgorithm.SHA1;

                if (oid == StringLookup.GetString(83792) || oid == StringLookup.GetString(82115) ||
                    oid == StringLookup.GetString(83587))
                    return SignatureHashAlgorithm.SHA224;

                if (oid == StringLookup.GetString(83818) || oid == StringLookup.GetString(82157) ||
                    oid == StringLookup.GetString(11541))
                    return SignatureHashAlgorithm.SHA256;

                if (oid == StringLookup.GetString(83769) || oid == StringLookup.GetString(82071) ||
                    oid == StringLookup.GetString(11521))
                    return SignatureHashAlgorithm.SHA384;

                if (oid == StringLookup.GetString(83923) || oid == StringLookup.GetString(82049) ||
                    oid == StringLookup.GetString(11565))
                    return SignatureHashAlgorithm.SHA512;

                // For this OID the hash comes from the parameters. When they are an encoded NULL,
                // GetPssParameters returns null and SHA1 is reported; otherwise the decoded
                // parameters supply the hash.
                if (oid == StringLookup.GetString(57777))
                {
                    var parameters = GetPssParameters();
                    return parameters == null ? SignatureHashAlgorithm.SHA1 : AlgorithmNames.ToSignatureHashAlgorithm(parameters.ToSignatureParameters().HashAlgorithm);
                }
            }

            return SignatureHashAlgorithm.Unsupported;
        }


        /// <summary>
        /// Maps the OID onto a key family through fixed lists; any OID not listed yields
        /// KeyAlgorithm.Unsupported.
        /// </summary>
        internal KeyAlgorithm GetKeyAlgorithm()
        {
            string oid = _algorithm.Oid.Value;
            if (oid != null)
            {
                if (oid == StringLookup.GetString(83862) || oid == StringLookup.GetString(66661) ||
                    oid == StringLookup.GetString(83949) || oid == StringLookup.GetString(81965) ||
                    oid == StringLookup.GetString(11644) || oid == StringLookup.GetString(82136) ||
                    oid == StringLookup.GetString(82115) || oid == StringLookup.GetString(82157) ||
                    oid == StringLookup.GetString(82071) || oid == StringLookup.GetString(82049) ||
                    oid == StringLookup.GetString(57777) || oid == StringLookup.GetString(66576))
                    return KeyAlgorithm.RSA;

                if (oid == StringLookup.GetString(11623) || oid == StringLookup.GetString(82091))
                    return KeyAlgorithm.DSA;

                if (oid == StringLookup.GetString(8308))
                    return KeyAlgorithm.ED25519;

                if (oid == StringLookup.GetString(20780))
                    return KeyAlgorithm.ECDsa;

                if (oid == StringLookup.GetString(11737) || oid == StringLookup.GetString(82265) ||
                    oid == StringLookup.GetString(83587) || oid == StringLookup.GetString(11541) ||
                    oid == StringLookup.GetString(11521) || oid == StringLookup.GetString(11565))
                    return KeyAlgorithm.ECDsa;
            }

            return KeyAlgorithm.Unsupported;
        }


        /// <summary>
        /// Uses the same kind of OID lists as GetKeyAlgorithm, but against the
        /// AsymmetricKeyAlgorithmId enum. Unmatched OIDs return the value -1 cast to the enum
        /// rather than throwing.
        /// </summary>
        internal AsymmetricKeyAlgorithmId GetAsymmetricKeyAlgorithmId()
        {
            string oid = _algorithm.Oid.Value;
            if (oid != null)
            {
                if (oid == StringLookup.GetString(11644) || oid == StringLookup.GetString(66619) ||
                    oid == StringLookup.GetString(66661) || oid == StringLookup.GetString(81965) ||
                    oid == StringLookup.GetString(82136) || oid == StringLookup.GetString(82115) ||
                    oid == StringLookup.GetString(82157) || oid == StringLookup.GetString(82071) ||
                    oid == StringLookup.GetString(82049))
                    return AsymmetricKeyAlgorithmId.RSA;

                if (oid == StringLookup.GetString(11623) || oid == StringLookup.GetString(82091))
                    return AsymmetricKeyAlgorithmId.DSA;

                if (oid == StringLookup.GetString(8308))
                    return AsymmetricKeyAlgorithmId.EdDsa;

                if (oid == StringLookup.GetString(11737) || oid == StringLookup.GetString(83587) ||
                    oid == StringLookup.GetString(11541) || oid == StringLookup.GetString(11521) ||
                    oid == StringLookup.GetString(11565))
                    return AsymmetricKeyAlgorithmId.ECDsa;

                if (oid == StringLookup.GetString(20780))
                    return AsymmetricKeyAlgorithmId.ECDH;
            }

            return (AsymmetricKeyAlgorithmId)(-1);
        }


        /// <summary>
        /// The OID decides the padding. The OID tested first means Pss. Otherwise, an RSA key
        /// algorithm means Pkcs1 and DSA means Default, and anything else returns null.
        /// </summary>
        internal SignatureParameters GetSignatureParameters(HashingAlgorithmId algorithmId)
		{
            SignaturePaddingScheme paddingScheme;
            if (_algorithm.Oid.Value == StringLookup.GetString(57777))
            {
                paddingScheme = SignaturePaddingScheme.Pss;
            }
            else
            {
                switch (GetKeyAlgorithm())
                {
                    case KeyAlgorithm.RSA:
                        paddingScheme = SignaturePaddingScheme.Pkcs1;
                        break;

                    case KeyAlgorithm.DSA:
                        paddingScheme = SignaturePaddingScheme.Default;
                        break;

                    default:
						return null;
                }
            }

            SignatureParameters parameters;
            if (paddingScheme == SignaturePaddingScheme.Pss)
            {
                var pssParameters = GetPssParameters();
                if (pssParameters != null)
                {
                    parameters = pssParameters.ToSignatureParameters();
                    // The hash named in the stored parameters must equal the requested one; a
                    // mismatch throws rather than silently using either value.
                    if (parameters.HashAlgorithm != algorithmId)
                        throw new CryptographicException(StringLookup.GetString(66598));
                }
                else
                {
                    // With no explicit parameters, the defaults of a fresh PssParametersNode are
                    // used, and the caller's hash replaces its hash.
                    parameters = new PssParametersNode().ToSignatureParameters();
                    parameters.HashAlgorithm = algorithmId;
                }

                return parameters;
            }

            parameters = new SignatureParameters();
            parameters.HashAlgorithm = algorithmId;
            parameters.Format = SignatureFormat.Pkcs;
            parameters.PaddingScheme = paddingScheme;

            return parameters;
        }


        /// <summary>
        /// Returns an empty default node when parameters are absent or zero-length. Returns null
        /// when the first byte is tag 5, an encoded ASN.1 NULL. Otherwise returns the decoded
        /// parameters.
        /// </summary>
        private PssParametersNode GetPssParameters()
        {
            var parameters = new PssParametersNode();

            if (_parameters != null)
            {
                var value = _parameters.Data;
                if (value != null && value.Length > 0)
                {
                    if (value[0] == 5)
                        return null;

                    Asn1DecodingStream.Decode(parameters, _parameters.Data);
                }
            }

            return parameters;
        }


		/// <summary>
		/// One OID decodes RsaOaepParameters, keeping that node's defaults when no parameters are
		/// stored. Another gives plain Pkcs1 padding, and every other OID returns null.
		/// </summary>
		internal EncryptionParameters GetEncryptionParameters()
        {
            string oid = _algorithm.Oid.Value;
            if (oid == StringLookup.GetString(66576))
            {
                var oaepParameters = new RsaOaepParameters();
                if (_parameters != null)
                    Asn1DecodingStream.Decode(oaepParameters, _parameters.Data);
                return oaepParameters.ToEncryptionParameters();
            }

            if (oid == StringLookup.GetString(11644))
            {
                var parameters = new EncryptionParameters();
                parameters.PaddingScheme = EncryptionPaddingScheme.Pkcs1;
                return parameters;
            }

            return null;
        }


        /// <summary>
        /// With throwOnError false, unmatched OIDs return 0 cast to HashingAlgorithmId, so callers
        /// must treat 0 as unknown.
        /// </summary>
        internal HashingAlgorithmId GetHashAlgorithmId(bool throwOnError)
        {
            var algorithmOid = _algorithm.Oid.Value;
            if (algorithmOid != null)
            {
                if (algorithmOid == StringLookup.GetString(83862) || algorithmOid == StringLookup.GetString(66661))
                    return HashingAlgorithmId.MD4;

                if (algorithmOid == StringLookup.GetString(83949) || algorithmOid == StringLookup.GetString(81965))
                    return HashingAlgorithmId.MD5;

                if (algorithmOid == StringLookup.GetString(83625) || algorithmOid == StringLookup.GetString(11623) ||
                    algorithmOid == StringLookup.GetString(82091) || algorithmOid == StringLookup.GetString(82136) ||
                    algorithmOid == StringLookup.GetString(82265))
                    return HashingAlgorithmId.SHA1;

                if (algorithmOid == StringLookup.GetString(83792) || algorithmOid == StringLookup.GetString(82115) ||
                    algorithmOid == StringLookup.GetString(83587))
                    return HashingAlgorithmId.SHA224;

                if (algorithmOid == StringLookup.GetString(83818) || algorithmOid == StringLookup.GetString(82157) ||
                    algorithmOid == StringLookup.GetString(11541))
                    return HashingAlgorithmId.SHA256;

                if (algorithmOid == StringLookup.GetString(83769) || algorithmOid == StringLookup.GetString(82071) ||
                    algorithmOid == StringLookup.GetString(11521))
                    return HashingAlgorithmId.SHA384;

                if (algorithmOid == StringLookup.GetString(83923) || algorithmOid == StringLookup.GetString(82049) ||
                    algorithmOid == StringLookup.GetString(11565))
                    return HashingAlgorithmId.SHA512;
            }

            if (throwOnError)
                throw new CryptographicException(StringLookup.GetString(66786));

            return 0;
        }


        /// <summary>
        /// Uses the same OID grouping as GetHashAlgorithmId but returns a name string, or null when
        /// no group matches.
        /// </summary>
        internal string GetHashName()
        {
            var algorithmOid = _algorithm.Oid.Value;
            if (algorithmOid != null)
            {
                if (algorithmOid == StringLookup.GetString(83862) || algorithmOid == StringLookup.GetString(66661))
                    return StringLookup.GetString(83843);

                if (algorithmOid == StringLookup.GetString(83949) || algorithmOid == StringLookup.GetString(81965))
                    return StringLookup.GetString(83866);

                if (algorithmOid == StringLookup.GetString(83625) || algorithmOid == StringLookup.GetString(11623) ||
                    algorithmOid == StringLookup.GetString(82091) || algorithmOid == StringLookup.GetString(82136) ||
                    algorithmOid == StringLookup.GetString(82265))
                    return StringLookup.GetString(83803);

                if (algorithmOid == StringLookup.GetString(83792) || algorithmOid == StringLookup.GetString(82115) ||
                    algorithmOid == StringLookup.GetString(83587))
                    return StringLookup.GetString(83833);

                if (algorithmOid == StringLookup.GetString(83818) || algorithmOid == StringLookup.GetString(82157) ||
                    algorithmOid == StringLookup.GetString(11541))
                    return StringLookup.GetString(83720);

                if (algorithmOid == StringLookup.GetString(83769) || algorithmOid == StringLookup.GetString(82071) ||
                    algorithmOid == StringLookup.GetString(11521))
                    return StringLookup.GetString(83746);

                if (algorithmOid == StringLookup.GetString(83923) || algorithmOid == StringLookup.GetString(82049) ||
                    algorithmOid == StringLookup.GetString(11565))
                    return StringLookup.GetString(83964);
            }

            return null;
        }


        /// <summary>
        /// Reverses the settings constructor. The algorithm is derived from the OID string; ArcTwo
        /// expects a key-size node holding the effective key size and IV, and every other algorithm
        /// expects an octet string holding the IV.
        /// </summary>
        internal SymmetricCryptoSettings GetSymmetricKeyParameters()
        {
            var parameters = new SymmetricCryptoSettings(_algorithm.Oid.Value);
            switch (parameters.AlgorithmId)
            {
                case SymmetricKeyAlgorithmId.ArcTwo:
                    var arc = new KeySizeNode();
                    Asn1DecodingStream.Decode(arc, _parameters.Data);

                    parameters.EffectiveKeySize = arc.KeySize;
                    parameters.SetIv(arc.KeyData);
                    break;

                default:
                    var octetString = new OctetStringValue();
                    Asn1DecodingStream.Decode(octetString, _parameters.Data);
                    parameters.SetIv(octetString.Content);
                    break;
            }

            return parameters;
        }


        internal DSAParameters GetDsaParameters()
		{
			// Accepts only one OID, whose parameters must be present. An empty Parameters array
			// means none were stored, and that case throws before parsing.
			if (_algorithm.Oid.Value != StringLookup.GetString(11623))
				throw new CryptographicException(StringLookup.GetString(66698));

			byte[] parameters = Parameters;
			if (parameters.Length == 0)
				throw new CryptographicException(StringLookup.GetString(66731));

			return DsaParameterSet.ParseDsaParameters(parameters);
		}
		#endregion Internal methods

		#region IAsn1Node Members

		/// <summary>
		/// Decoder callback that requires the element to be a sequence, using the decoder's own tag
		/// validation.
		/// </summary>
		void IAsn1Node.WriteTag(Asn1Type node, bool isArray, int index)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, node, isArray);
		}


		/// <summary>
		/// Child 0 becomes the OID node and child 1 the parameters, kept as raw content. Any
		/// further child index gets null back.
		/// </summary>
		IAsn1Node IAsn1Node.AddChild(Asn1Type node, bool isArray, int index)
		{
			switch (index)
			{
				case 0:
					_algorithm = new Asn1Oid();
					return _algorithm;

				case 1:
					_parameters = new ContentNode();
					return _parameters;
			}

			return null;
		}

		/// <summary>
		/// The sequence has no content of its own; its bytes go to the child nodes created in
		/// AddChild.
		/// </summary>
		void IAsn1Node.WriteContent(byte[] buffer, int offset, int length)
		{
		}

		/// <summary>
		/// Runs after decoding completes and fails if no OID child was seen.
		/// </summary>
		void IAsn1Node.Close2()
		{
			if (_algorithm == null)
				throw new CryptographicException(StringLookup.GetString(66899));
		}


		/// <summary>
		/// Writes a sequence holding the OID and, only when present, the parameters. EnterDepth and
		/// ExitDepth bracket the nested write so the encoder tracks nesting.
		/// </summary>
		void IAsn1Node.Accept(DerWriter encoder)
		{
			encoder.EnterDepth();
			encoder.WriteSequenceItems(_parameters == null ? new IAsn1Node[] { _algorithm } : new IAsn1Node[] { _algorithm, _parameters });
			encoder.ExitDepth();
		}
		#endregion IAsn1Node Members
	}
}
