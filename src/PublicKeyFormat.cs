/// <summary>
/// Key encodings numbered 1 (Ssh2Base64) through 6 (ECPrivateKey).
/// </summary>
public enum PublicKeyFormat
{
	Ssh2Base64 = 1,
	OpenSsh,
	Pkcs8,
	PublicKey,
	PrivateKey,
	ECPrivateKey
}
