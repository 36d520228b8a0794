/// <summary>
/// Algorithm name strings. Each ECDSA name is "ecdsa-sha2-" plus a CurveNames value, e.g.
/// EcdsaNistp384 is "ecdsa-sha2-" + "nistp384", and each ECDH name is EcdhPrefix "ecdh-" plus
/// "sha2-" plus a curve name. SshEd25519 ends with the CurveNames Ed25519 string. The short parts
/// can be joined, e.g. DhName + DashSeparator + Sha2Name gives "dh-sha2".
/// </summary>
internal static class SshAlgorithmNames
{
	public const string EcdsaNistp256 = "ecdsa-sha2-nistp256";

	public const string EcdsaNistp384 = "ecdsa-sha2-nistp384";

	public const string EcdsaNistp521 = "ecdsa-sha2-nistp521";

	public const string EcdsaBrainpoolP256r1 = "ecdsa-sha2-brainpoolp256r1";

	public const string EcdsaBrainpoolP384r1 = "ecdsa-sha2-brainpoolp384r1";

	public const string EcdsaBrainpoolP512r1 = "ecdsa-sha2-brainpoolp512r1";

	public const string EcdsaSecp256k1 = "ecdsa-sha2-secp256k1";

	public const string EcdsaCurve25519 = "ecdsa-sha2-curve25519";

	public const string EcdhPrefix = "ecdh-";

	public const string EcdhNistp256 = "ecdh-sha2-nistp256";

	public const string EcdhNistp384 = "ecdh-sha2-nistp384";

	public const string EcdhNistp521 = "ecdh-sha2-nistp521";

	public const string EcdhBrainpoolP256r1 = "ecdh-sha2-brainpoolp256r1";

	public const string EcdhBrainpoolP384r1 = "ecdh-sha2-brainpoolp384r1";

	public const string EcdhBrainpoolP512r1 = "ecdh-sha2-brainpoolp512r1";

	public const string EcdhSecp256k1 = "ecdh-sha2-secp256k1";

	public const string EcdhCurve25519 = "ecdh-sha2-curve25519";

	public const string SshEd25519 = "ssh-ed25519";

	public const string Curve25519Sha256 = "curve25519-sha256";

	public const string SshDss = "ssh-dss";

	public const string SshRsa = "ssh-rsa";

	public const string Ed25519Sha512 = "ed25519-sha512";

	public const string RsaName = "rsa";

	public const string DsaName = "dsa";

	public const string DhName = "dh";

	public const string Sha2Name = "sha2";

	public const string DashSeparator = "-";

	public const string X509v3SignDss = "x509v3-sign-dss";

	public const string X509v3SignRsa = "x509v3-sign-rsa";
}
