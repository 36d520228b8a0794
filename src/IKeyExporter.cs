/// <summary>
/// Exposes a key as CSP parameters, as public key info or as private key info.
/// </summary>
internal interface IKeyExporter
{
	System.Security.Cryptography.CspParameters GetCspParameters();

	Rebex.Security.Cryptography.Pkcs.PublicKeyInfo ExportPublicKey();

	Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo GetPrivateKeyInfo(bool forExport);
}
