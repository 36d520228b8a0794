/// <summary>
/// Dotted-decimal ASN.1 object identifier strings for hashes, ciphers, key types, signature
/// schemes, curves and password-based encryption schemes. Some names share one string: NistP256 and
/// Secp256r1 are both "1.2.840.10045.3.1.7", NistP384 and Secp384r1 both "1.3.132.0.34", and
/// NistP521 and Secp521r1 both "1.3.132.0.35", so a lookup from string back to name can't tell
/// these pairs apart. The AES CBC entries differ only in the last arc (.2, .22, .42), and the RSA
/// signature entries share the 1.2.840.113549.1.1 arc.
/// </summary>
internal static class ObjectIdentifiers
{
	public const string DesEde3Cbc = "1.2.840.113549.3.7";

	public const string DesCbc = "1.3.14.3.2.7";

	public const string Rc2Cbc = "1.2.840.113549.3.2";

	public const string Rc4 = "1.2.840.113549.3.4";

	public const string Dsa = "1.2.840.10040.4.1";

	public const string DsaWithSha1 = "1.2.840.10040.4.3";

	public const string Md4 = "1.2.840.113549.2.4";

	public const string Md5 = "1.2.840.113549.2.5";

	public const string Sha1 = "1.3.14.3.2.26";

	public const string Sha224 = "2.16.840.1.101.3.4.2.4";

	public const string Sha256 = "2.16.840.1.101.3.4.2.1";

	public const string Sha384 = "2.16.840.1.101.3.4.2.2";

	public const string Sha512 = "2.16.840.1.101.3.4.2.3";

	public const string VendorAlgorithm = "1.3.6.1.4.1.51682.42.1";

	public const string RsaEncryption = "1.2.840.113549.1.1.1";

	public const string Md2WithRsa = "1.2.840.113549.1.1.2";

	public const string Md4WithRsa = "1.2.840.113549.1.1.3";

	public const string Md5WithRsa = "1.2.840.113549.1.1.4";

	public const string Sha1WithRsa = "1.2.840.113549.1.1.5";

	public const string RsaPss = "1.2.840.113549.1.1.10";

	public const string RsaOaep = "1.2.840.113549.1.1.7";

	public const string Sha256WithRsa = "1.2.840.113549.1.1.11";

	public const string Sha384WithRsa = "1.2.840.113549.1.1.12";

	public const string Sha512WithRsa = "1.2.840.113549.1.1.13";

	public const string Sha224WithRsa = "1.2.840.113549.1.1.14";

	public const string Ed25519Legacy = "1.3.6.1.4.1.11591.15.1";

	public const string X25519 = "1.3.101.110";

	public const string Ed25519 = "1.3.101.112";

	public const string EcdsaWithSha1 = "1.2.840.10045.4.1";

	public const string EcdsaWithSha224 = "1.2.840.10045.4.3.1";

	public const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";

	public const string EcdsaWithSha384 = "1.2.840.10045.4.3.3";

	public const string EcdsaWithSha512 = "1.2.840.10045.4.3.4";

	public const string EcPublicKey = "1.2.840.10045.2.1";

	public const string Aes128Cbc = "2.16.840.1.101.3.4.1.2";

	public const string Aes192Cbc = "2.16.840.1.101.3.4.1.22";

	public const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";

	public const string ExtendedCipher1 = "1.3.6.1.4.1.25258.3.3";

	public const string ExtendedCipher2 = "1.3.6.1.4.1.25258.3.2.5";

	public const string ExtendedCipher3 = "1.3.6.1.4.1.25258.3.102";

	public const string BlowfishEcb = "1.3.6.1.4.1.3029.1.1.1";

	public const string BlowfishCbc = "1.3.6.1.4.1.3029.1.1.2";

	public const string BlowfishCfb = "1.3.6.1.4.1.3029.1.1.3";

	public const string BlowfishOfb = "1.3.6.1.4.1.3029.1.1.4";

	public const string NistP256 = "1.2.840.10045.3.1.7";

	public const string NistP384 = "1.3.132.0.34";

	public const string NistP521 = "1.3.132.0.35";

	public const string BrainpoolP256r1 = "1.3.36.3.3.2.8.1.1.7";

	public const string BrainpoolP384r1 = "1.3.36.3.3.2.8.1.1.11";

	public const string BrainpoolP512r1 = "1.3.36.3.3.2.8.1.1.13";

	public const string Secp256k1 = "1.3.132.0.10";

	public const string Secp256r1 = "1.2.840.10045.3.1.7";

	public const string Secp384r1 = "1.3.132.0.34";

	public const string Secp521r1 = "1.3.132.0.35";

	public const string Mgf1 = "1.2.840.113549.1.1.8";

	public const string PSpecified = "1.2.840.113549.1.1.9";

	public const string PbeWithMd5AndDesCbc = "1.2.840.113549.1.5.3";

	public const string PbeWithMd5AndRc2Cbc = "1.2.840.113549.1.5.6";

	public const string PbeWithSha1AndDesCbc = "1.2.840.113549.1.5.10";

	public const string PbeWithSha1AndRc2Cbc = "1.2.840.113549.1.5.11";

	public const string PbeWithShaAnd128BitRc4 = "1.2.840.113549.1.12.1.1";

	public const string PbeWithShaAnd40BitRc4 = "1.2.840.113549.1.12.1.2";

	public const string PbeWithShaAnd128BitRc2Cbc = "1.2.840.113549.1.12.1.5";

	public const string PbeWithShaAnd40BitRc2Cbc = "1.2.840.113549.1.12.1.6";

	public const string PbeWithShaAnd3KeyTripleDesCbc = "1.2.840.113549.1.12.1.3";

	public const string PbeWithShaAnd2KeyTripleDesCbc = "1.2.840.113549.1.12.1.4";
}
