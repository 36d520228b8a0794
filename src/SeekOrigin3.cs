/// <summary>
/// Key compliance of an algorithm or provider; Begin and Current are the old names of Unsupported
/// and Supported. Zero (default) means unsupported.
/// </summary>
internal enum SeekOrigin3
{
	Begin,
	Current,
	End,
	Unsupported = 0,
	Supported = 1,
	Restricted,
	Deprecated,
	Conditional
}
