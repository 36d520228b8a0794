/// <summary>
/// Numbering starts at 0, so the default value is Default.
/// </summary>
internal enum PrivateKeyFormat2
{
	Default = 0,
	Managed,
	Provider
}
