/// <summary>
/// Three read behaviors; Blocking is 0, so it is the default.
/// </summary>
internal enum ReadMode
{
	Blocking,
	NonBlocking,
	Peek
}
