/// <summary>
/// Entry kinds Regular to Unknown, stored as bytes numbered 1 to 5.
/// </summary>
internal enum AlertLevel2 : byte
{
	Regular = 1,
	Directory,
	Symlink,
	Special,
	Unknown
}
