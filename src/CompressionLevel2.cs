/// <summary>
/// Numbered from 1, so Revoked is 5 and the default 0 names no member.
/// </summary>
public enum CompressionLevel2
{
	None = 1,
	Low,
	Medium,
	High,
	Revoked
}
