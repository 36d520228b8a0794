/// <summary>
/// How strictly the key usage of a TLS peer's leaf certificate is checked.
/// </summary>
internal enum UsageCheckPolicy
{
	/// <summary>No check.</summary>
	None = 0,
	/// <summary>Enhanced key usage decides when present; otherwise key usage.</summary>
	Loose = 1,
	/// <summary>Key usage is required, and enhanced key usage must match when present.</summary>
	Strict = 2,
}
