/// <summary>
/// Numbering starts at 0, so the default value is Pkcs8.
/// </summary>
internal enum PrivateKeyFormat2
{
	Pkcs8,
	OpenSsh,
	Putty
}
