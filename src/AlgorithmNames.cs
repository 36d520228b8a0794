/*
 * Translates between algorithm names held as text and the library's hash, key, symmetric and
 * signature enums, curve object identifiers and AlgorithmIdentifier instances. Literal names are
 * fetched from StringLookup by numeric id. IsOneOf is the shared matcher: each lookup method tests
 * its input against ordered alias groups, and the first group that matches decides the result. The
 * curve methods form one chain: GetCurveOid and GetCanonicalCurveName resolve aliases,
 * TryGetCurveParameters supplies sizes and hashes, and GetCurveOids feeds AlgorithmIdentifier
 * construction. Depending on the method, unknown input ends as null, a sentinel enum value, the
 * enum's zero value or an exception, so each caller must check for the outcome its method uses.
 */
using System;
using System.Globalization;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal static class AlgorithmNames {
	public const int HashCodeSha1 = 1;
	public const int HashCodeSha224 = 2;
	public const int HashCodeSha256 = 3;
	public const int HashCodeSha384 = 4;
	public const int HashCodeSha512 = 5;
	public const int HashCodeSix = 6;
	public const int HashCodeMd5 = 7;
	public const int HashCodeEight = 8;
	public const int HashCodeNine = 9;
	/// <summary>
	/// Hash id with no named member used here, built by casting. ToHashName, ValidateHashCode,
	/// GetHashName and GetHashAlgorithmId all treat it as an ordinary supported hash.
	/// </summary>
	private const HashingAlgorithmId Ripemd160HashId = (HashingAlgorithmId)9;
	/// <summary>
	/// Sentinel returned by ParseKeyAlgorithm and ToAsymmetricKeyAlgorithm when nothing matches.
	/// GetAsymmetricKeyAlgorithm compares against it to decide whether to throw.
	/// </summary>
	private const AsymmetricKeyAlgorithmId UnknownKeyAlgorithmId = (AsymmetricKeyAlgorithmId)(-1);
	/// <summary>
	/// Sentinel returned by ParseSymmetricAlgorithm when no name matches.
	/// </summary>
	private const SymmetricKeyAlgorithmId UnknownSymmetricAlgorithmId = (SymmetricKeyAlgorithmId)(-1);
	/// <summary>
	/// Signature-hash value that GetDigestSize answers with a fixed size, before it falls back to
	/// the HashComputer2 lookup.
	/// </summary>
	private const SignatureHashAlgorithm Md5Sha1Hash = (SignatureHashAlgorithm)2;

	/// <summary>
	/// Returns true when value equals the text of any listed id. A null value is never a match, so
	/// every lookup built on this treats null as unknown instead of throwing.
	/// </summary>
	private static bool IsOneOf(string value, params int[] stringIds) {
		if (value == null) {
			return false;
		}
		foreach (int stringId in stringIds) {
			// Plain string equality is ordinal and case-sensitive. For that reason, callers that
			// accept mixed case lower-case or upper-case the input first.
			if (value == StringLookup.GetString(stringId)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Maps the seven supported hash ids to their names and throws for anything else, including
	/// MD4. GetHashName is the variant that returns null instead and also knows MD4.
	/// </summary>
	public static string ToHashName(HashingAlgorithmId hashCode) {
		switch (hashCode) {
		case Ripemd160HashId:
			return StringLookup.GetString(97062);
		case HashingAlgorithmId.MD5:
			return StringLookup.GetString(97056);
		case HashingAlgorithmId.SHA1:
			return StringLookup.GetString(97244);
		case HashingAlgorithmId.SHA224:
			return StringLookup.GetString(97239);
		case HashingAlgorithmId.SHA256:
			return StringLookup.GetString(97232);
		case HashingAlgorithmId.SHA384:
			return StringLookup.GetString(97225);
		case HashingAlgorithmId.SHA512:
			return StringLookup.GetString(97218);
		default:
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(8559), hashCode, StringLookup.GetString(8343));
		}
	}
	/// <summary>
	/// Same seven names, in the same order as the cases of ToHashName. A fresh array is built on
	/// each call, so a caller may modify it.
	/// </summary>
	public static string[] GetHashNames() {
		return new string[7] {
	StringLookup.GetString(97062),
	StringLookup.GetString(97056),
	StringLookup.GetString(97244),
	StringLookup.GetString(97239),
	StringLookup.GetString(97232),
	StringLookup.GetString(97225),
	StringLookup.GetString(97218)
	};
	}
	/// <summary>
	/// Accepts exactly the ids ToHashName can name. MD4 is rejected, and parameterName is only used
	/// in the exception.
	/// </summary>
	public static void ValidateHashCode(HashingAlgorithmId hashCode, string parameterName) {
		switch (hashCode) {
		case HashingAlgorithmId.SHA1:
		case HashingAlgorithmId.SHA224:
		case HashingAlgorithmId.SHA256:
		case HashingAlgorithmId.SHA384:
		case HashingAlgorithmId.SHA512:
		case HashingAlgorithmId.MD5:
		case Ripemd160HashId:
			break;
		default:
			throw ExceptionFactory.ArgumentOutOfRange(parameterName, hashCode, StringLookup.GetString(8343));
		}
	}
	/// <summary>
	/// Resolves a signature name to an AlgorithmIdentifier. Names with the RSA or DSA prefixes go
	/// to the dedicated factory methods, the Diffie-Hellman name is refused, and anything else must
	/// be a curve name. A null name throws at the first StartsWith call.
	/// </summary>
	public static AlgorithmIdentifier GetSignatureAlgorithmIdentifier(string name, SignatureHashAlgorithm? hashAlgorithm) {
		// A name that only starts with the prefix is cut down to the bare prefix, so a size suffix
		// is ignored. This accepts the prefix-plus-size names that BuildSignatureName produces.
		if (name.StartsWith(StringLookup.GetString(97275), StringComparison.Ordinal)) {
			name = StringLookup.GetString(97275);
		} else if (name.StartsWith(StringLookup.GetString(97271), StringComparison.Ordinal)) {
			name = StringLookup.GetString(97271);
		}
		if (IsOneOf(name, 97275, 22367)) {
			return AlgorithmIdentifier.CreateRsaSignature(hashAlgorithm);
		}
		if (IsOneOf(name, 97271, 22374)) {
			return AlgorithmIdentifier.CreateDsaSignature(hashAlgorithm);
		}
		// This is the name BuildSignatureName returns for Diffie-Hellman keys. It cannot produce a
		// signature identifier, so it throws.
		if (IsOneOf(name, 97267)) {
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(97264));
		}
		string keyOid;
		string signatureOid;
		// GetCurveOids throws a CryptographicException for any name it does not know. Unrecognised
		// input therefore never reaches AlgorithmIdentifier.CreateFromNames.
		GetCurveOids(name, out keyOid, out signatureOid);
		return AlgorithmIdentifier.CreateFromNames(keyOid, signatureOid, hashAlgorithm);
	}
	/// <summary>
	/// Returns false only for null input or a failed parse. On the RSA and DSA paths, algorithm is
	/// set from the prefix before the size is parsed.
	/// </summary>
	public static bool TryParseKeyAlgorithm(string name, out AsymmetricKeyAlgorithmId algorithm, out int keySize) {
		if (name != null) {
			if (name.StartsWith(StringLookup.GetString(97275), StringComparison.Ordinal)) {
				algorithm = AsymmetricKeyAlgorithmId.RSA;
			} else if (name.StartsWith(StringLookup.GetString(97271), StringComparison.Ordinal)) {
				algorithm = AsymmetricKeyAlgorithmId.DSA;
			} else {
				string canonicalName;
				string curveOid;
				int coordinateSize;
				int hashSize;
				HashingAlgorithmId hashAlgorithm;
				// Curve names return directly from the curve table. keySize comes from the table,
				// and the other curve outputs are discarded.
				return TryGetCurveParameters(name, out canonicalName, out algorithm, out curveOid, out keySize, out coordinateSize, out hashSize, out hashAlgorithm);
			}
			// The key size is parsed from everything after the first three characters of the name.
			// If that text is not a number, false is returned while algorithm already holds RSA or
			// DSA.
			return StringUtilities.TryParseInt(name.Substring(3), out keySize);
		}
		algorithm = default(AsymmetricKeyAlgorithmId);
		keySize = 0;
		return false;
	}
	/// <summary>
	/// Unlike GetSignatureAlgorithmIdentifier, this takes no hash and has no RSA or DSA branch.
	/// Such names reach GetCurveOids and throw.
	/// </summary>
	public static AlgorithmIdentifier GetAlgorithmIdentifier(string name) {
		string keyOid;
		string signatureOid;
		GetCurveOids(name, out keyOid, out signatureOid);
		return AlgorithmIdentifier.FromSignatureOids((ObjectIdentifier)keyOid, (ObjectIdentifier)signatureOid);
	}
	/// <summary>
	/// Table of known curve names. Each entry gives the canonical name, key algorithm, curve OID,
	/// key size in bits, coordinate size in bytes, and digest size in bytes with its hash. Groups
	/// are tested in order, and the first match wins.
	/// </summary>
	public static bool TryGetCurveParameters(string name, out string canonicalName, out AsymmetricKeyAlgorithmId algorithm, out string curveOid, out int keySize, out int coordinateSize, out int hashSize, out HashingAlgorithmId hashAlgorithm) {
		// The only EdDsa entry has a 256-bit key and a 32-byte coordinate but a 64-byte hash. Here
		// the hash follows SHA512 rather than the key size.
		if (IsOneOf(name, 97162)) {
			canonicalName = StringLookup.GetString(97162);
			algorithm = AsymmetricKeyAlgorithmId.EdDsa;
			curveOid = StringLookup.GetString(8308);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 64;
			hashAlgorithm = HashingAlgorithmId.SHA512;
			return true;
		}
		if (IsOneOf(name, 97211, 20809)) {
			canonicalName = StringLookup.GetString(97211);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(20780);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		// This group and the one at the ECDH entry below share the same curve OID. The matched
		// alias alone decides whether the result is ECDsa or ECDH.
		if (IsOneOf(name, 97190, 83035, 22483)) {
			canonicalName = StringLookup.GetString(22483);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(20762);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		if (IsOneOf(name, 83025, 83014, 22527)) {
			canonicalName = StringLookup.GetString(22527);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(20742);
			keySize = 384;
			coordinateSize = 48;
			hashSize = 48;
			hashAlgorithm = HashingAlgorithmId.SHA384;
			return true;
		}
		if (IsOneOf(name, 83068, 83057, 22507)) {
			canonicalName = StringLookup.GetString(22507);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(20793);
			// The coordinate size is the key size in bytes rounded up. For example, 521 bits / 8 =
			// 65.125, which gives 66 here, while 256, 384 and 512 give 32, 48 and 64.
			keySize = 521;
			coordinateSize = 66;
			hashSize = 64;
			hashAlgorithm = HashingAlgorithmId.SHA512;
			return true;
		}
		if (IsOneOf(name, 83047, 82973, 20610)) {
			canonicalName = StringLookup.GetString(20610);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(20762);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		if (IsOneOf(name, 82953, 83007, 20655)) {
			canonicalName = StringLookup.GetString(20655);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(20742);
			keySize = 384;
			coordinateSize = 48;
			hashSize = 48;
			hashAlgorithm = HashingAlgorithmId.SHA384;
			return true;
		}
		if (IsOneOf(name, 82987, 82977, 20828)) {
			canonicalName = StringLookup.GetString(20828);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(20793);
			keySize = 521;
			coordinateSize = 66;
			hashSize = 64;
			hashAlgorithm = HashingAlgorithmId.SHA512;
			return true;
		}
		if (IsOneOf(name, 83149)) {
			canonicalName = StringLookup.GetString(83149);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(6541);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		if (IsOneOf(name, 83186)) {
			canonicalName = StringLookup.GetString(83186);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(6751);
			keySize = 384;
			coordinateSize = 48;
			hashSize = 48;
			hashAlgorithm = HashingAlgorithmId.SHA384;
			return true;
		}
		if (IsOneOf(name, 83095)) {
			canonicalName = StringLookup.GetString(83095);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(6768);
			keySize = 512;
			coordinateSize = 64;
			hashSize = 64;
			hashAlgorithm = HashingAlgorithmId.SHA512;
			return true;
		}
		if (IsOneOf(name, 83132)) {
			canonicalName = StringLookup.GetString(83132);
			algorithm = AsymmetricKeyAlgorithmId.ECDsa;
			curveOid = StringLookup.GetString(83205);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		if (IsOneOf(name, 83111)) {
			canonicalName = StringLookup.GetString(83111);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(6541);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		if (IsOneOf(name, 83277)) {
			canonicalName = StringLookup.GetString(83277);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(6751);
			keySize = 384;
			coordinateSize = 48;
			hashSize = 48;
			hashAlgorithm = HashingAlgorithmId.SHA384;
			return true;
		}
		if (IsOneOf(name, 83315)) {
			canonicalName = StringLookup.GetString(83315);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(6768);
			keySize = 512;
			coordinateSize = 64;
			hashSize = 64;
			hashAlgorithm = HashingAlgorithmId.SHA512;
			return true;
		}
		if (IsOneOf(name, 83225)) {
			canonicalName = StringLookup.GetString(83225);
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveOid = StringLookup.GetString(83205);
			keySize = 256;
			coordinateSize = 32;
			hashSize = 32;
			hashAlgorithm = HashingAlgorithmId.SHA256;
			return true;
		}
		// On failure every output is reset. algorithm is still set to ECDsa, so callers must rely
		// on the return value, not on algorithm.
		canonicalName = null;
		algorithm = AsymmetricKeyAlgorithmId.ECDsa;
		curveOid = null;
		keySize = 0;
		coordinateSize = 0;
		hashSize = 0;
		hashAlgorithm = default(HashingAlgorithmId);
		return false;
	}
	/// <summary>
	/// Builds a signature name from an algorithm and optional curve. RSA and DSA return prefix plus
	/// size, Diffie-Hellman returns a fixed name, and the three curve algorithms get a prefix plus
	/// a curve suffix. Unsupported input throws when throwOnError is set and returns null
	/// otherwise.
	/// </summary>
	public static string BuildSignatureName(AsymmetricKeyAlgorithmId algorithm, string curveName, int keySize, bool throwOnError) {
		string name = null;
		switch (algorithm) {
		case AsymmetricKeyAlgorithmId.ECDsa:
			name = StringLookup.GetString(83256);
			break;
		case AsymmetricKeyAlgorithmId.ECDH:
			name = StringLookup.GetString(83250);
			break;
		case AsymmetricKeyAlgorithmId.EdDsa:
			name = StringLookup.GetString(83245);
			break;
		case AsymmetricKeyAlgorithmId.DiffieHellman:
			// Diffie-Hellman sizes from 1024 to 4096 return a name without any size. A size
			// outside that range leaves name null and ends in the failure branch below.
			if (keySize >= 1024 && keySize <= 4096) {
				return StringLookup.GetString(97267);
			}
			break;
		case AsymmetricKeyAlgorithmId.RSA:
			// For example, RSA with keySize 2048 returns the prefix followed by "2048".
			// GetSignatureAlgorithmIdentifier later cuts that suffix off again. A keySize of 128
			// falls outside the range and fails.
			if (keySize >= 256 && keySize <= 16384) {
				return StringLookup.GetString(97275) + keySize;
			}
			break;
		case AsymmetricKeyAlgorithmId.DSA:
			if (keySize >= 256 && keySize <= DsaAlgorithm.MaxKeySize) {
				return StringLookup.GetString(97271) + keySize;
			}
			break;
		}
		// Only the three curve algorithms set name and reach this point. All other algorithms
		// either returned above or fail here.
		if (name == null) {
			if (throwOnError) {
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83242));
			}
			return null;
		}
		// Lowered with the invariant culture, so the curve aliases below are matched in lower
		// case.
		curveName = curveName != null ? curveName.ToLower(CoreUtilities.InvariantCulture) : null;
		AsymmetricKeyAlgorithmId curveAlgorithm = algorithm;
		int curveSize;
		// With no curve, or the alias in this branch, keySize is forced to 0. The size check below
		// then passes, and the bare prefix is returned without a suffix.
		if (curveName == null || IsOneOf(curveName, 27622)) {
			curveSize = 0;
			keySize = 0;
		} else if (IsOneOf(curveName, 83409, 60634, 20762)) {
			curveSize = 256;
			name += StringLookup.GetString(83349);
		} else if (IsOneOf(curveName, 83400, 60624, 20742)) {
			curveSize = 384;
			name += StringLookup.GetString(83334);
		} else if (IsOneOf(curveName, 83455, 60614, 20793)) {
			curveSize = 521;
			name += StringLookup.GetString(83383);
		} else if (IsOneOf(curveName, 42297, 8308, 83446)) {
			curveAlgorithm = AsymmetricKeyAlgorithmId.EdDsa;
			curveSize = 256;
			name += StringLookup.GetString(83368);
		} else if (IsOneOf(curveName, 56141, 6657, 20780)) {
			curveAlgorithm = AsymmetricKeyAlgorithmId.ECDH;
			curveSize = 256;
			name += StringLookup.GetString(83547);
		} else if (IsOneOf(curveName, 56079, 6541)) {
			curveSize = 256;
			name += StringLookup.GetString(83530);
		} else if (IsOneOf(curveName, 56127, 6751)) {
			curveSize = 384;
			name += StringLookup.GetString(83572);
		} else if (IsOneOf(curveName, 56111, 6768)) {
			curveSize = 512;
			name += StringLookup.GetString(83486);
		} else if (IsOneOf(curveName, 83359, 83205)) {
			curveSize = 256;
			name += StringLookup.GetString(83464);
		} else {
			if (throwOnError) {
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83512));
			}
			return null;
		}
		// A curve whose algorithm differs from the requested one always throws here, whatever
		// throwOnError says. Any ECDsa or ECDH curve group that does not change curveAlgorithm
		// passes this check.
		if (algorithm != curveAlgorithm) {
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83670));
		}
		// A nonzero keySize must equal the curve's size. For example, keySize 384 with a 256-bit
		// curve fails, while keySize 0 accepts any curve.
		if (keySize != 0 && keySize != curveSize) {
			if (throwOnError) {
				throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(83685));
			}
		} else {
			return name;
		}
		return null;
	}
	/// <summary>
	/// Chooses a hash for a key. For ECDsa, sizes below 384 pick SHA256, exactly 384 picks SHA384,
	/// and larger sizes such as 512 or 521 pick SHA512. Algorithms not listed get SHA256.
	/// </summary>
	public static HashingAlgorithmId GetDefaultHashAlgorithm(AsymmetricKeyAlgorithmId algorithm, int keySize) {
		switch (algorithm) {
		case AsymmetricKeyAlgorithmId.RSA:
		case AsymmetricKeyAlgorithmId.DSA:
			return HashingAlgorithmId.SHA1;
		case AsymmetricKeyAlgorithmId.ECDsa:
			if (keySize < 384) {
				return HashingAlgorithmId.SHA256;
			}
			if (keySize == 384) {
				return HashingAlgorithmId.SHA384;
			}
			return HashingAlgorithmId.SHA512;
		case AsymmetricKeyAlgorithmId.EdDsa:
			return HashingAlgorithmId.SHA512;
		default:
			return HashingAlgorithmId.SHA256;
		}
	}
	public static HashingAlgorithmId GetHashAlgorithmFromName(string name) {
		// Reads only the hash from the curve table. Any name the table does not recognise,
		// including null, yields SHA256 rather than a failure.
		return (!TryGetCurveParameters(name, out string _, out AsymmetricKeyAlgorithmId _, out string _, out int _, out int _, out int _, out HashingAlgorithmId hashAlgorithm)) ? HashingAlgorithmId.SHA256 : hashAlgorithm;
	}
	/// <summary>
	/// The input is lower-cased with the invariant culture, so the aliases must be stored in lower
	/// case. A null name throws here rather than returning null.
	/// </summary>
	public static string GetCurveOid(string name) {
		string lowered = name.ToLower(CoreUtilities.InvariantCulture);
		// Each alias group also contains the OID it returns, so passing a known OID gives back
		// that same OID.
		if (IsOneOf(lowered, 83587, 11541, 20762, 22483, 20610, 83409)) {
			return StringLookup.GetString(20762);
		}
		if (IsOneOf(lowered, 11521, 20742, 22527, 20655, 83400)) {
			return StringLookup.GetString(20742);
		}
		if (IsOneOf(lowered, 11565, 20793, 22507, 20828, 83455)) {
			return StringLookup.GetString(20793);
		}
		if (IsOneOf(lowered, 6541, 83149, 83111, 56079)) {
			return StringLookup.GetString(6541);
		}
		if (IsOneOf(lowered, 6751, 83186, 83277, 56127)) {
			return StringLookup.GetString(6751);
		}
		if (IsOneOf(lowered, 6768, 83095, 83315, 56111)) {
			return StringLookup.GetString(6768);
		}
		if (IsOneOf(lowered, 83205, 83132, 83225, 83359)) {
			return StringLookup.GetString(83205);
		}
		if (IsOneOf(lowered, 8308, 22495, 97162, 42297)) {
			return StringLookup.GetString(8308);
		}
		if (IsOneOf(lowered, 20780, 97211, 20809, 56141, 6657)) {
			return StringLookup.GetString(20780);
		}
		return null;
	}
	/// <summary>
	/// Maps any known alias or OID to one canonical curve name. Each group contains its own result,
	/// so a returned name resolves to itself. A null name throws at ToLower.
	/// </summary>
	public static string GetCanonicalCurveName(string name) {
		string lowered = name.ToLower(CoreUtilities.InvariantCulture);
		if (IsOneOf(lowered, 83587, 11541, 20762, 22483, 83409)) {
			return StringLookup.GetString(83409);
		}
		if (IsOneOf(lowered, 11521, 20742, 22527, 83400)) {
			return StringLookup.GetString(83400);
		}
		if (IsOneOf(lowered, 11565, 20793, 22507, 83455)) {
			return StringLookup.GetString(83455);
		}
		if (IsOneOf(lowered, 6541, 83149, 83111, 56079)) {
			return StringLookup.GetString(56079);
		}
		if (IsOneOf(lowered, 6751, 83186, 83277, 56127)) {
			return StringLookup.GetString(56127);
		}
		if (IsOneOf(lowered, 6768, 83095, 83315, 56111)) {
			return StringLookup.GetString(56111);
		}
		if (IsOneOf(lowered, 8308, 22495, 97162, 42297)) {
			return StringLookup.GetString(42297);
		}
		if (IsOneOf(lowered, 83205, 83132, 83225, 83359)) {
			return StringLookup.GetString(83359);
		}
		if (IsOneOf(lowered, 20780, 20809, 97211, 56141, 6657)) {
			return StringLookup.GetString(56141);
		}
		return null;
	}
	/// <summary>
	/// The OID found for the identifier is passed to GetCanonicalCurveName. OIDs are made of digits
	/// and dots, so lower-casing leaves them unchanged.
	/// </summary>
	public static string GetCurveNameOf(AlgorithmIdentifier identifier) {
		string text = GetAlgorithmOid(identifier);
		return (text == null) ? null : GetCanonicalCurveName(text);
	}
	/// <summary>
	/// Returns the curve OID of an identifier. The EdDsa and one ECDH OID identify the curve
	/// directly; for ECDsa keys, the curve comes from the encoded parameters. Anything else yields
	/// null.
	/// </summary>
	public static string GetAlgorithmOid(AlgorithmIdentifier identifier) {
		if (identifier == null) {
			return null;
		}
		string oid = identifier.Oid.Value;
		if (IsOneOf(oid, 8308)) {
			return StringLookup.GetString(8308);
		}
		if (IsOneOf(oid, 20780)) {
			return StringLookup.GetString(20780);
		}
		if (identifier.GetAsymmetricKeyAlgorithmId() != AsymmetricKeyAlgorithmId.ECDsa) {
			return null;
		}
		byte[] parameters = identifier.Parameters;
		// Byte 6 is the ASN.1 tag for an OBJECT IDENTIFIER. Parameters in any other form, such as
		// explicit curve data, produce null instead of a decode attempt.
		if (parameters != null && parameters.Length >= 1 && parameters[0] == 6) {
			return Asn1Oid.Decode(parameters).Oid.Value;
		}
		return null;
	}
	/// <summary>
	/// Goes name, then curve OID, then hash. A curve whose OID is in none of the three lists, or an
	/// unknown name, yields Unsupported. A null name throws inside GetCurveOid.
	/// </summary>
	public static SignatureHashAlgorithm GetSignatureHashAlgorithm(string name) {
		string text = GetCurveOid(name);
		if (text != null) {
			if (IsOneOf(text, 20762, 6541, 83205)) {
				return SignatureHashAlgorithm.SHA256;
			}
			if (IsOneOf(text, 20742, 6751)) {
				return SignatureHashAlgorithm.SHA384;
			}
			if (IsOneOf(text, 20793, 6768, 8308)) {
				return SignatureHashAlgorithm.SHA512;
			}
		}
		return SignatureHashAlgorithm.Unsupported;
	}
	public static HashingAlgorithmId GetHashAlgorithmId(string name) {
		if (name == null) {
			return default(HashingAlgorithmId);
		}
		// Upper-cased with the invariant culture, so these aliases are matched in upper case. Both
		// null and an unmatched name return the enum's zero value, so callers cannot tell them
		// apart.
		string text = name.ToUpper(CultureInfo.InvariantCulture);
		if (IsOneOf(text, 83631)) {
			return Ripemd160HashId;
		}
		if (IsOneOf(text, 83625, 83803, 83798)) {
			return HashingAlgorithmId.SHA1;
		}
		if (IsOneOf(text, 83792, 83833, 83826)) {
			return HashingAlgorithmId.SHA224;
		}
		if (IsOneOf(text, 83818, 83731, 83726, 83720, 83713)) {
			return HashingAlgorithmId.SHA256;
		}
		if (IsOneOf(text, 83769, 83746, 83931)) {
			return HashingAlgorithmId.SHA384;
		}
		if (IsOneOf(text, 83923, 83964, 83957)) {
			return HashingAlgorithmId.SHA512;
		}
		if (IsOneOf(text, 83949, 83866)) {
			return HashingAlgorithmId.MD5;
		}
		if (IsOneOf(text, 83862, 83843)) {
			return HashingAlgorithmId.MD4;
		}
		return default(HashingAlgorithmId);
	}
	/// <summary>
	/// Returns the digest length for a signature hash. After the special case, the enum is
	/// converted with ToHashAlgorithmId and the size is asked of HashComputer2.
	/// </summary>
	public static int GetDigestSize(SignatureHashAlgorithm algorithm) {
		if (algorithm == Md5Sha1Hash) {
			return 36;
		}
		// Values that ToHashAlgorithmId does not map become the zero HashingAlgorithmId before the
		// lookup. If no size comes back, an ArgumentOutOfRange exception is thrown.
		int? size = HashComputer2.GetDigestSize(ToHashAlgorithmId(algorithm));
		if (size.HasValue) {
			return size.Value;
		}
		throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(83903), algorithm, StringLookup.GetString(83899));
	}
	/// <summary>
	/// Inverse of ToSignatureHashAlgorithm for the seven members both enums share. Anything else
	/// gives the zero value.
	/// </summary>
	public static HashingAlgorithmId ToHashAlgorithmId(SignatureHashAlgorithm algorithm) {
		switch (algorithm) {
		case SignatureHashAlgorithm.SHA1:
			return HashingAlgorithmId.SHA1;
		case SignatureHashAlgorithm.SHA224:
			return HashingAlgorithmId.SHA224;
		case SignatureHashAlgorithm.SHA256:
			return HashingAlgorithmId.SHA256;
		case SignatureHashAlgorithm.SHA384:
			return HashingAlgorithmId.SHA384;
		case SignatureHashAlgorithm.SHA512:
			return HashingAlgorithmId.SHA512;
		case SignatureHashAlgorithm.MD5:
			return HashingAlgorithmId.MD5;
		case SignatureHashAlgorithm.MD4:
			return HashingAlgorithmId.MD4;
		default:
			return default(HashingAlgorithmId);
		}
	}
	/// <summary>
	/// Unmatched ids, including the Ripemd160 id, map to Unsupported.
	/// </summary>
	public static SignatureHashAlgorithm ToSignatureHashAlgorithm(HashingAlgorithmId algorithm) {
		switch (algorithm) {
		case HashingAlgorithmId.SHA1:
			return SignatureHashAlgorithm.SHA1;
		case HashingAlgorithmId.SHA224:
			return SignatureHashAlgorithm.SHA224;
		case HashingAlgorithmId.SHA256:
			return SignatureHashAlgorithm.SHA256;
		case HashingAlgorithmId.SHA384:
			return SignatureHashAlgorithm.SHA384;
		case HashingAlgorithmId.SHA512:
			return SignatureHashAlgorithm.SHA512;
		case HashingAlgorithmId.MD5:
			return SignatureHashAlgorithm.MD5;
		case HashingAlgorithmId.MD4:
			return SignatureHashAlgorithm.MD4;
		default:
			return SignatureHashAlgorithm.Unsupported;
		}
	}
	/// <summary>
	/// Each GetDisplayName overload falls back to the enum's own ToString. An unlisted value
	/// therefore still gets a name rather than null.
	/// </summary>
	public static string GetDisplayName(HashingAlgorithmId id) {
		switch (id) {
		case HashingAlgorithmId.SHA1:
			return StringLookup.GetString(83803);
		case HashingAlgorithmId.SHA224:
			return StringLookup.GetString(83826);
		case HashingAlgorithmId.SHA256:
			return StringLookup.GetString(83713);
		case HashingAlgorithmId.SHA384:
			return StringLookup.GetString(83931);
		case HashingAlgorithmId.SHA512:
			return StringLookup.GetString(83957);
		case HashingAlgorithmId.MD5:
			return StringLookup.GetString(83866);
		case HashingAlgorithmId.MD4:
			return StringLookup.GetString(83843);
		default:
			return id.ToString();
		}
	}
	public static string GetDisplayName(SymmetricKeyAlgorithmId algorithm) {
		switch (algorithm) {
		case SymmetricKeyAlgorithmId.ArcTwo:
			return StringLookup.GetString(11668);
		case SymmetricKeyAlgorithmId.ArcFour:
			return StringLookup.GetString(82015);
		case SymmetricKeyAlgorithmId.AES:
			return StringLookup.GetString(82011);
		case SymmetricKeyAlgorithmId.Blowfish:
			return StringLookup.GetString(82007);
		case SymmetricKeyAlgorithmId.Twofish:
			return StringLookup.GetString(81998);
		case SymmetricKeyAlgorithmId.DES:
			return StringLookup.GetString(11672);
		case SymmetricKeyAlgorithmId.TripleDES:
			return StringLookup.GetString(11677);
		default:
			return algorithm.ToString();
		}
	}
	public static string GetDisplayName(SignaturePaddingScheme padding) {
		switch (padding) {
		case SignaturePaddingScheme.Pkcs1:
			return StringLookup.GetString(81990);
		case SignaturePaddingScheme.Pss:
			return StringLookup.GetString(82036);
		default:
			return padding.ToString();
		}
	}
	public static string GetDisplayName(EncryptionPaddingScheme padding) {
		switch (padding) {
		case EncryptionPaddingScheme.Pkcs1:
			return StringLookup.GetString(82025);
		case EncryptionPaddingScheme.Oaep:
			return StringLookup.GetString(81944);
		default:
			return padding.ToString();
		}
	}
	public static string GetDisplayName(SignatureFormat format) {
		switch (format) {
		case SignatureFormat.Pkcs:
			return StringLookup.GetString(81933);
		case SignatureFormat.Raw:
			return StringLookup.GetString(81925);
		default:
			return format.ToString();
		}
	}
	/// <summary>
	/// Covers MD4 in addition to the names in ToHashName and returns null instead of throwing for
	/// unknown ids.
	/// </summary>
	public static string GetHashName(HashingAlgorithmId algorithm) {
		switch (algorithm) {
		case HashingAlgorithmId.SHA1:
			return StringLookup.GetString(97244);
		case HashingAlgorithmId.SHA224:
			return StringLookup.GetString(97239);
		case HashingAlgorithmId.SHA256:
			return StringLookup.GetString(97232);
		case HashingAlgorithmId.SHA384:
			return StringLookup.GetString(97225);
		case HashingAlgorithmId.SHA512:
			return StringLookup.GetString(97218);
		case HashingAlgorithmId.MD5:
			return StringLookup.GetString(97056);
		case HashingAlgorithmId.MD4:
			return StringLookup.GetString(81921);
		case Ripemd160HashId:
			return StringLookup.GetString(97062);
		default:
			return null;
		}
	}
	/// <summary>
	/// Only four key algorithms have names here. ECDH, Diffie-Hellman and the unknown sentinel all
	/// return null.
	/// </summary>
	public static string GetKeyAlgorithmName(AsymmetricKeyAlgorithmId algorithm) {
		switch (algorithm) {
		case AsymmetricKeyAlgorithmId.RSA:
			return StringLookup.GetString(27706);
		case AsymmetricKeyAlgorithmId.DSA:
			return StringLookup.GetString(81981);
		case AsymmetricKeyAlgorithmId.ECDsa:
			return StringLookup.GetString(81977);
		case AsymmetricKeyAlgorithmId.EdDsa:
			return StringLookup.GetString(81971);
		default:
			return null;
		}
	}
	/// <summary>
	/// An unrecognised name passes through the unknown sentinel and ends as null.
	/// </summary>
	public static string GetKeyAlgorithmNameOf(string name) {
		return GetKeyAlgorithmName(ParseKeyAlgorithm(name));
	}
	/// <summary>
	/// Matching is exact and case-sensitive, with no lower-casing as in the curve lookups. An EdDsa
	/// key is recognised only by the single value in its check.
	/// </summary>
	public static AsymmetricKeyAlgorithmId ParseKeyAlgorithm(string name) {
		if (IsOneOf(name, 81965, 11644, 82136, 82115, 82157, 82071, 82049)) {
			return AsymmetricKeyAlgorithmId.RSA;
		}
		if (IsOneOf(name, 11623, 82091)) {
			return AsymmetricKeyAlgorithmId.DSA;
		}
		if (IsOneOf(name, 11737, 82265, 83587, 11541, 11521, 11565)) {
			return AsymmetricKeyAlgorithmId.ECDsa;
		}
		if (IsOneOf(name, 8308)) {
			return AsymmetricKeyAlgorithmId.EdDsa;
		}
		return UnknownKeyAlgorithmId;
	}
	/// <summary>
	/// Throws only when the value is unknown and throwIfUnknown is set. Otherwise the sentinel is
	/// returned to the caller.
	/// </summary>
	public static AsymmetricKeyAlgorithmId GetAsymmetricKeyAlgorithm(KeyAlgorithm algorithm, bool throwIfUnknown) {
		AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId = ToAsymmetricKeyAlgorithm(algorithm);
		if (asymmetricKeyAlgorithmId == UnknownKeyAlgorithmId && throwIfUnknown) {
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(8559), algorithm, StringLookup.GetString(8343));
		}
		return asymmetricKeyAlgorithmId;
	}
	public static AsymmetricKeyAlgorithmId ToAsymmetricKeyAlgorithm(KeyAlgorithm algorithm) {
		switch (algorithm) {
		case KeyAlgorithm.RSA:
			return AsymmetricKeyAlgorithmId.RSA;
		case KeyAlgorithm.DSA:
			return AsymmetricKeyAlgorithmId.DSA;
		case KeyAlgorithm.ECDsa:
			return AsymmetricKeyAlgorithmId.ECDsa;
		case KeyAlgorithm.ED25519:
			return AsymmetricKeyAlgorithmId.EdDsa;
		default:
			return UnknownKeyAlgorithmId;
		}
	}
	/// <summary>
	/// Resolves the name to a curve OID and reports its size in bits, or 0 when the name is not a
	/// known curve. Because GetCurveOid lower-cases its input, a null name throws.
	/// </summary>
	public static int GetKeySize(string name) {
		string oid = GetCurveOid(name);
		if (IsOneOf(oid, 6541, 20762, 83205)) {
			return 256;
		}
		if (IsOneOf(oid, 6751, 20742)) {
			return 384;
		}
		if (IsOneOf(oid, 6768)) {
			return 512;
		}
		if (IsOneOf(oid, 20793)) {
			return 521;
		}
		if (IsOneOf(oid, 8308, 20780)) {
			return 256;
		}
		return 0;
	}
	/// <summary>
	/// Gives the key OID and signature OID for a curve name. EdDsa and one ECDH curve use a single
	/// OID for both, and every other curve shares one key OID with a curve-specific signature OID.
	/// The match is case-sensitive, and unknown names throw.
	/// </summary>
	private static void GetCurveOids(string name, out string keyOid, out string signatureOid) {
		if (IsOneOf(name, 97162, 22495)) {
			keyOid = StringLookup.GetString(8308);
			signatureOid = StringLookup.GetString(8308);
		} else if (IsOneOf(name, 97211, 20809)) {
			keyOid = StringLookup.GetString(20780);
			signatureOid = StringLookup.GetString(20780);
		} else if (IsOneOf(name, 20610, 22483)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(20762);
		} else if (IsOneOf(name, 20655, 22527)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(20742);
		} else if (IsOneOf(name, 20828, 22507)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(20793);
		} else if (IsOneOf(name, 83111, 83149)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(6541);
		} else if (IsOneOf(name, 83277, 83186)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(6751);
		} else if (IsOneOf(name, 83315, 83095)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(6768);
		} else if (IsOneOf(name, 83132, 83225)) {
			keyOid = StringLookup.GetString(11737);
			signatureOid = StringLookup.GetString(83205);
		} else {
			throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(82247));
		}
	}
	public static string GetSymmetricAlgorithmName(SymmetricKeyAlgorithmId algorithm, int? keySize) {
		switch (algorithm) {
		case SymmetricKeyAlgorithmId.AES:
			// GetValueOrDefault turns a missing size into 0, which matches no case. That is why
			// each case still checks HasValue. A null size returns the 256-bit AES name, and any
			// other given size, such as 64, returns null.
			switch (keySize.GetValueOrDefault()) {
			case 128:
				if (keySize.HasValue) {
					return StringLookup.GetString(82285);
				}
				break;
			case 192:
				if (keySize.HasValue) {
					return StringLookup.GetString(82198);
				}
				break;
			case 256:
				if (keySize.HasValue) {
					return StringLookup.GetString(82238);
				}
				break;
			}
			if (keySize.HasValue) {
				return null;
			}
			return StringLookup.GetString(82238);
		case SymmetricKeyAlgorithmId.TripleDES:
			return StringLookup.GetString(11692);
		case SymmetricKeyAlgorithmId.Twofish:
			return StringLookup.GetString(82214);
		case SymmetricKeyAlgorithmId.DES:
			return StringLookup.GetString(11861);
		case SymmetricKeyAlgorithmId.ArcTwo:
			return StringLookup.GetString(11844);
		case SymmetricKeyAlgorithmId.ArcFour:
			return StringLookup.GetString(82384);
		case SymmetricKeyAlgorithmId.Blowfish:
			return StringLookup.GetString(82429);
		default:
			return null;
		}
	}
	/// <summary>
	/// Inverse of GetSymmetricAlgorithmName. The AES names also set keySize, so the 256-bit name
	/// that a null size produced parses back as 256. Other algorithms leave keySize at 0, and
	/// unknown names return the sentinel.
	/// </summary>
	public static SymmetricKeyAlgorithmId ParseSymmetricAlgorithm(string name, out int keySize) {
		keySize = 0;
		if (IsOneOf(name, 82285)) {
			keySize = 128;
			return SymmetricKeyAlgorithmId.AES;
		}
		if (IsOneOf(name, 82198)) {
			keySize = 192;
			return SymmetricKeyAlgorithmId.AES;
		}
		if (IsOneOf(name, 82238)) {
			keySize = 256;
			return SymmetricKeyAlgorithmId.AES;
		}
		if (IsOneOf(name, 11692)) {
			return SymmetricKeyAlgorithmId.TripleDES;
		}
		if (IsOneOf(name, 82214)) {
			return SymmetricKeyAlgorithmId.Twofish;
		}
		if (IsOneOf(name, 11861)) {
			return SymmetricKeyAlgorithmId.DES;
		}
		if (IsOneOf(name, 11844)) {
			return SymmetricKeyAlgorithmId.ArcTwo;
		}
		if (IsOneOf(name, 82384)) {
			return SymmetricKeyAlgorithmId.ArcFour;
		}
		if (IsOneOf(name, 82429)) {
			return SymmetricKeyAlgorithmId.Blowfish;
		}
		return UnknownSymmetricAlgorithmId;
	}
}
