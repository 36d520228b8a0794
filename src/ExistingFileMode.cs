/// <summary>
/// What a transfer batch does when the target file already exists; each value maps to the
/// default problem reaction offered for the FileExists problem.
/// </summary>
internal enum ExistingFileMode
{
	Skip,
	Overwrite,
	OverwriteIfOlder,
	OverwriteIfDifferentSize,
	OverwriteIfDifferentChecksum,
	Resume,
	Rename,
	Fail
}
