/// <summary>
/// Attribute bits; AccessModifyTime and AccessTime share 8, and Extended is the top bit.
/// </summary>
internal enum ChannelFlags : uint
{
	Size = 1u,
	UidGid = 2u,
	Permissions = 4u,
	AccessModifyTime = 8u,
	AccessTime = 8u,
	CreateTime = 0x10u,
	ModifyTime = 0x20u,
	Acl = 0x40u,
	OwnerGroup = 0x80u,
	SubsecondTimes = 0x100u,
	Extended = 0x80000000u
}
