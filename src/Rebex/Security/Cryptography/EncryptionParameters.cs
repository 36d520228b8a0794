/*
 * Holds the padding choice, OAEP hash, label and related options for asymmetric encryption, and
 * turns them into a HashSpec padding description. BuildPaddingInfo selects the padding and
 * resolves the OAEP hash and mask hash through their fallbacks. It then calls
 * ValidateMessageLength to check that the message fits the key before it builds the spec.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography;

[Serializable]
public class EncryptionParameters
{
	private HashingAlgorithmId _hashAlgorithm;

	private HashingAlgorithmId mgfHashAlgorithm;

	private HashingAlgorithmId defaultHashAlgorithm;

	public EncryptionPaddingScheme PaddingScheme { get; set; }

	public HashingAlgorithmId HashAlgorithm
	{
		get
		{
			return _hashAlgorithm;
		}
		// Setting the hash clears the mask-generation hash, so MgfHashAlgorithm must be set after
		// HashAlgorithm; otherwise it falls back to this hash.
		set
		{
			_hashAlgorithm = value;
			MgfHashAlgorithm = HashingAlgorithmId.None;
		}
	}

	internal HashingAlgorithmId MgfHashAlgorithm
	{
		get
		{
			return mgfHashAlgorithm;
		}
		set
		{
			mgfHashAlgorithm = value;
		}
	}

	public byte[] Label { get; set; }

	public bool Silent { get; set; }

	internal HashingAlgorithmId DefaultHashAlgorithm
	{
		get
		{
			return defaultHashAlgorithm;
		}
		set
		{
			defaultHashAlgorithm = value;
		}
	}

	/// <summary>
	/// The defaults are PKCS#1 padding, Silent on, and SHA-1 as the OAEP hash used whenever
	/// HashAlgorithm is None.
	/// </summary>
	public EncryptionParameters()
	{
		PaddingScheme = EncryptionPaddingScheme.Pkcs1;
		Silent = true;
		DefaultHashAlgorithm = HashingAlgorithmId.SHA1;
	}

	/// <summary>
	/// Only RSA with OAEP padding and a known message length is checked; every other case returns
	/// without checking.
	/// </summary>
	internal static void ValidateMessageLength(EncryptionParameters parameters, AsymmetricKeyAlgorithmId algorithm, int keySize, int? messageLength, Func<string, Exception> createException)
	{
		if (!messageLength.HasValue)
		{
			return;
		}
		if (algorithm != AsymmetricKeyAlgorithmId.RSA)
		{
			return;
		}
		if (parameters == null)
		{
			return;
		}
		if (parameters.PaddingScheme != EncryptionPaddingScheme.Oaep)
		{
			return;
		}
		HashingAlgorithmId hashAlgorithm = parameters.HashAlgorithm;
		if (hashAlgorithm == HashingAlgorithmId.None)
		{
			hashAlgorithm = parameters.DefaultHashAlgorithm;
		}
		int? hashSize = HashComputer2.GetDigestSize(hashAlgorithm);
		if (!hashSize.HasValue)
		{
			throw new CryptographicException(StringLookup.GetString(83899));
		}
		// The limit is the key's byte length minus twice the digest size minus 2. A 2048-bit key
		// with SHA-1's 20-byte digest allows 256 - 40 - 2 = 214 bytes.
		int keyLength = (keySize + 7) / 8;
		int maxLength = keyLength - 2 * hashSize.Value - 2;
		if (messageLength.Value > maxLength)
		{
			throw createException(StringLookup.GetString(76527) + AlgorithmNames.GetDisplayName(hashAlgorithm) + StringLookup.GetString(18389));
		}
	}

	/// <summary>
	/// Null parameters and the Default or Pkcs1 schemes yield HashSpec.Empty, and any scheme not
	/// listed throws InvalidOperationException.
	/// </summary>
	internal static void BuildPaddingInfo(EncryptionParameters parameters, AsymmetricKeyAlgorithmId algorithm, int keySize, int? messageLength, out HashSpec paddingInfo)
	{
		if (parameters == null)
		{
			paddingInfo = HashSpec.Empty;
			return;
		}
		EncryptionPaddingScheme paddingScheme = parameters.PaddingScheme;
		switch (paddingScheme)
		{
		default:
			throw new InvalidOperationException(string.Concat(StringLookup.GetString(76659), paddingScheme, StringLookup.GetString(93060)));
		case EncryptionPaddingScheme.Default:
		case EncryptionPaddingScheme.Pkcs1:
			paddingInfo = HashSpec.Empty;
			break;
		case EncryptionPaddingScheme.Oaep:
		{
			// OAEP is accepted only for RSA. A hash of None falls back to DefaultHashAlgorithm,
			// and an MGF hash of None falls back to the resolved hash; any other value without a
			// known name throws.
			if (algorithm != AsymmetricKeyAlgorithmId.RSA)
			{
				throw new CryptographicException(StringLookup.GetString(76465));
			}
			HashingAlgorithmId hashAlgorithm = parameters.HashAlgorithm;
			if (hashAlgorithm == HashingAlgorithmId.None)
			{
				hashAlgorithm = parameters.DefaultHashAlgorithm;
			}
			else if (AlgorithmNames.GetHashName(hashAlgorithm) == null)
			{
				throw new CryptographicException(StringLookup.GetString(83899));
			}
			HashingAlgorithmId mgfHash = parameters.MgfHashAlgorithm;
			if (mgfHash == HashingAlgorithmId.None)
			{
				mgfHash = hashAlgorithm;
			}
			else if (AlgorithmNames.GetHashName(mgfHash) == null)
			{
				throw new CryptographicException(StringLookup.GetString(83899));
			}
			ValidateMessageLength(parameters, algorithm, keySize, messageLength, (string message) => new CryptographicException(message));
			paddingInfo = new HashSpec(PaddingMode3.Oaep, hashAlgorithm, mgfHash, parameters.Label);
			break;
		}
		}
	}
}
