/*
 * Holds the caller's signing choices (hash, output format, padding and salt length) and turns them
 * into the values a signer needs. Resolve checks them against the key algorithm and size, fills an
 * unset hash and salt with defaults, and packs the results into a SignatureSpec.
 * ValidatePssParameters checks that an RSA key is large enough for the chosen PSS hash and salt.
 * Create builds a Pkcs-format instance from a hash name.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography
{
	[Serializable]
	public class SignatureParameters
	{
		private HashingAlgorithmId _hashAlgorithm;

		public HashingAlgorithmId HashAlgorithm
		{
			get => _hashAlgorithm;
			set
			{
				_hashAlgorithm = value;
				// Changing the hash resets the mask generation hash, so set that one afterwards;
				// otherwise Resolve falls back to the main hash.
				MgfHashAlgorithm = default(HashingAlgorithmId);
			}
		}

		internal HashingAlgorithmId MgfHashAlgorithm { get; set; }

		public SignatureFormat Format { get; set; }

		public SignaturePaddingScheme PaddingScheme { get; set; }

		public int? SaltLength { get; set; }

		public bool Silent { get; set; }

		internal HashingAlgorithmId DefaultHashAlgorithm { get; set; }

		public SignatureParameters()
		{
			Silent = true;
			// This default is used only where the hash is left unset: in PSS checks and in RSA
			// signing with parameters.
			DefaultHashAlgorithm = HashingAlgorithmId.SHA1;
		}

		internal static SignatureParameters Create(SignatureHashAlgorithm name, string paramName)
		{
			HashingAlgorithmId hashAlgorithmId = AlgorithmNames.ToHashAlgorithmId(name);
			// Names with no mapped hash come back as the default value and are rejected against
			// the caller's parameter name.
			if (hashAlgorithmId == default(HashingAlgorithmId))
			{
				throw new ArgumentException(StringLookup.GetString(83899), paramName);
			}
			return new SignatureParameters
			{
				Format = SignatureFormat.Pkcs,
				HashAlgorithm = hashAlgorithmId
			};
		}

		internal SignatureFormat GetValidatedFormat()
		{
			switch (Format)
			{
				// Unset, Raw and Pkcs pass; any other value throws when signing parameters are
				// resolved.
				case default(SignatureFormat):
				case SignatureFormat.Raw:
				case SignatureFormat.Pkcs:
					return Format;
				default:
					throw new InvalidOperationException(string.Concat(StringLookup.GetString(78203), Format, StringLookup.GetString(93060)));
			}
		}

		internal static void ValidatePssParameters(SignatureParameters parameters, AsymmetricKeyAlgorithmId keyAlgorithm, int keyBitLength, Func<string, Exception> converter)
		{
			if (keyAlgorithm != AsymmetricKeyAlgorithmId.RSA || parameters == null || parameters.PaddingScheme != SignaturePaddingScheme.Pss)
			{
				return;
			}
			HashingAlgorithmId hashingAlgorithmId = parameters.HashAlgorithm;
			if (hashingAlgorithmId == default(HashingAlgorithmId))
			{
				hashingAlgorithmId = parameters.DefaultHashAlgorithm;
			}
			int? num = HashComputer2.GetDigestSize(hashingAlgorithmId);
			if (!num.HasValue)
			{
				throw new CryptographicException(StringLookup.GetString(83899));
			}
			int? saltLength = parameters.SaltLength;
			// Salt length defaults to the digest length.
			int num2 = saltLength ?? num.Value;
			// Example: a 2048-bit key gives 256 bytes, and SHA-256 with the default salt needs
			// 32+32+2=66, which fits; a 512-bit key with SHA-512 needs 130 of its 64 bytes and
			// throws. Rounding up makes a 1023-bit key 128 bytes.
			int num3 = (keyBitLength + 7) / 8;
			if (num3 >= num.Value + num2 + 2)
			{
				return;
			}
			// The converter picks the exception type; Resolve passes a CryptographicException.
			throw converter(StringLookup.GetString(78176) + AlgorithmNames.GetDisplayName(hashingAlgorithmId) + StringLookup.GetString(18389));
		}

		internal static void Resolve(SignatureParameters parameters, AsymmetricKeyAlgorithmId keyAlgorithm, int keyBitLength, out SignatureFormat format, out HashingAlgorithmId hashAlgorithm, out SignatureSpec signatureHints)
		{
			int num = 0;
			HashingAlgorithmId hashingAlgorithmId = default(HashingAlgorithmId);
			HashingAlgorithmId mgfHashAlgorithm = default(HashingAlgorithmId);
			int? num2 = null;
			// Padding kind carried in the spec: 1 for PKCS#1, 2 for PSS, 0 (none) for non-RSA keys.
			num = (keyAlgorithm == AsymmetricKeyAlgorithmId.RSA) ? 1 : 0;
			if (parameters != null)
			{
				format = parameters.GetValidatedFormat();
				hashingAlgorithmId = parameters.HashAlgorithm;
				num2 = parameters.SaltLength;
				// Explicit hashes are restricted to SHA1 for DSA and SHA512 for EdDsa; an unset
				// hash skips this check.
				if (hashingAlgorithmId != default(HashingAlgorithmId))
				{
					AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId = keyAlgorithm;
					if (asymmetricKeyAlgorithmId == AsymmetricKeyAlgorithmId.DSA)
					{
						if (hashingAlgorithmId != HashingAlgorithmId.SHA1)
						{
							throw new CryptographicException(StringLookup.GetString(78118));
						}
					}
					else if (asymmetricKeyAlgorithmId == AsymmetricKeyAlgorithmId.EdDsa && hashingAlgorithmId != HashingAlgorithmId.SHA512)
					{
						throw new CryptographicException(StringLookup.GetString(78331));
					}
				}
				if (keyAlgorithm == AsymmetricKeyAlgorithmId.RSA)
				{
					switch (parameters.PaddingScheme)
					{
						case SignaturePaddingScheme.Default:
						case SignaturePaddingScheme.Pkcs1:
							num = 1;
							break;
						case SignaturePaddingScheme.Pss:
							ValidatePssParameters(parameters, AsymmetricKeyAlgorithmId.RSA, keyBitLength, message => new CryptographicException(message));
							num = 2;
							// The mask hash is copied only for PSS; PKCS#1 ignores it.
							mgfHashAlgorithm = parameters.MgfHashAlgorithm;
							break;
						default:
							throw new CryptographicException(StringLookup.GetString(78220));
					}
				}
				else if (parameters.PaddingScheme != SignaturePaddingScheme.Default)
				{
					throw new CryptographicException(StringLookup.GetString(76465));
				}
			}
			else
			{
				format = default(SignatureFormat);
			}
			// RSA with parameters falls back to DefaultHashAlgorithm (SHA1 unless changed);
			// otherwise the default comes from the key algorithm and size.
			if (hashingAlgorithmId == default(HashingAlgorithmId))
			{
				hashingAlgorithmId = ((keyAlgorithm == AsymmetricKeyAlgorithmId.RSA && parameters != null) ? parameters.DefaultHashAlgorithm : AlgorithmNames.GetDefaultHashAlgorithm(keyAlgorithm, keyBitLength));
			}
			hashAlgorithm = hashingAlgorithmId;
			SignatureHashAlgorithm signatureHashAlgorithm = AlgorithmNames.ToSignatureHashAlgorithm(hashingAlgorithmId);
			if (signatureHashAlgorithm == SignatureHashAlgorithm.Unsupported)
			{
				throw new CryptographicException(StringLookup.GetString(83899));
			}
			SignatureHashAlgorithm signatureHashAlgorithm2 = SignatureHashAlgorithm.Unsupported;
			// A mask hash is set only for PSS: an explicit one must map to a signature hash,
			// otherwise it equals the signature hash; other paddings leave it Unsupported.
			if (num == 2)
			{
				if (mgfHashAlgorithm != default(HashingAlgorithmId))
				{
					signatureHashAlgorithm2 = AlgorithmNames.ToSignatureHashAlgorithm(mgfHashAlgorithm);
					if (signatureHashAlgorithm2 == SignatureHashAlgorithm.Unsupported)
					{
						throw new CryptographicException(StringLookup.GetString(83899));
					}
				}
				else
				{
					signatureHashAlgorithm2 = signatureHashAlgorithm;
				}
			}
			// An unset salt becomes the digest length for PSS (0 if unknown) and 0 otherwise; an
			// explicit salt is passed through even for PKCS#1.
			if (!num2.HasValue)
			{
				if (num == 2)
				{
					num2 = HashComputer2.GetDigestSize(hashingAlgorithmId) ?? 0;
				}
				else
				{
					num2 = 0;
				}
			}
			signatureHints = new SignatureSpec(signatureHashAlgorithm, signatureHashAlgorithm2, (SignaturePaddingScheme)num, num2.Value);
		}
	}
}
