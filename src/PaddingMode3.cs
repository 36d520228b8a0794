/// <summary>
/// Two padding choices, 1 and 2, so the default 0 names neither.
/// </summary>
internal enum PaddingMode3
{
	Pkcs1 = 1,
	Oaep = 2
}
