/// <summary>
/// Steps of comparing a transferred file with its counterpart (which side is read, and whether
/// sizes or checksums are compared), as used when working out a progress exit code.
/// </summary>
internal enum VerificationStep
{
	Source,
	Destination,
	Both,
	Size,
	Checksum,
	ChecksumSent,
	ChecksumReceived
}
