/// <summary>
/// Returns the text the code refers to by number. The texts themselves are not part of
/// this source: each lookup answers a fixed placeholder that names the number alone.
/// </summary>
internal static class StringLookup
{
	internal static string GetString(int id)
	{
		return "#" + id;
	}
}
