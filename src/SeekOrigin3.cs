/// <summary>
/// Same order and values as SeekOrigin.
/// </summary>
internal enum SeekOrigin3
{
	Begin,
	Current,
	End
}
