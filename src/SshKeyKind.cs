/// <summary>
/// Key kinds from Unknown (0, the default) to Machine (4).
/// </summary>
internal enum SshKeyKind
{
	Unknown,
	Public,
	Private,
	User,
	Machine
}
