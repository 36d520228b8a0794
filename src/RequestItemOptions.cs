/// <summary>
/// Per-request switches of a transfer batch: Flatten puts every file straight into the request's
/// target, IncludeDirectories and IncludeEmptyDirectories decide which matching directories are
/// processed as items themselves.
/// </summary>
internal class RequestItemOptions
{
	public bool Flatten;

	public bool IncludeDirectories;

	public bool IncludeEmptyDirectories;
}
