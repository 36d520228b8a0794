/// <summary>
/// What a transfer batch does with a symbolic link it meets: follow it, skip it or fail.
/// </summary>
internal enum LinkProcessingMode
{
	Follow,
	Skip,
	Fail
}
