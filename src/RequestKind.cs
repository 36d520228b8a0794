/// <summary>
/// Shell is 0 and Exec is 1.
/// </summary>
internal enum RequestKind
{
	Shell,
	Exec
}
