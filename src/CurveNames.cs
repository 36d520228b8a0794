/// <summary>
/// Lowercase curve names that SshAlgorithmNames builds on, e.g. "ecdsa-sha2-" + NistP256 equals
/// EcdsaNistp256. Curve25519, X25519 and Ed25519 are separate strings, and the Nist and Secp-r1
/// spellings share OIDs in ObjectIdentifiers.
/// </summary>
internal static class CurveNames
{
	public const string None = "none";

	public const string NistP256 = "nistp256";

	public const string NistP384 = "nistp384";

	public const string NistP521 = "nistp521";

	public const string BrainpoolP256r1 = "brainpoolp256r1";

	public const string BrainpoolP384r1 = "brainpoolp384r1";

	public const string BrainpoolP512r1 = "brainpoolp512r1";

	public const string Secp256k1 = "secp256k1";

	public const string Secp256r1 = "secp256r1";

	public const string Secp384r1 = "secp384r1";

	public const string Secp521r1 = "secp521r1";

	public const string Curve25519 = "curve25519";

	public const string X25519 = "x25519";

	public const string Ed25519 = "ed25519";
}
