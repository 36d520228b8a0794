/// <summary>
/// Where certificate revocation information may come from during chain validation.
/// </summary>
internal enum RevocationCheckMode
{
	/// <summary>Only locally cached revocation information is used.</summary>
	Offline = 0,
}
