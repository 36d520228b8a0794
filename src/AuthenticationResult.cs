/// <summary>
/// Outcome of one user authentication request: accepted, accepted as one step of several
/// (partial success), or refused.
/// </summary>
internal enum AuthenticationResult
{
	Success,
	PartialSuccess,
	Failure
}
