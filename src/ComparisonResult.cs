/// <summary>
/// Less is -1 and Greater is 1, as signs; Incomparable is 2, and 0 names no member.
/// </summary>
internal enum ComparisonResult
{
	Less = -1,
	Greater = 1,
	Incomparable = 2
}
