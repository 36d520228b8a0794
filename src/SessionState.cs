/// <summary>
/// Steps from None (0) to Closed (6); Failed is 8, which leaves 7 unnamed.
/// </summary>
public enum SessionState
{
	None,
	Connecting,
	Connected,
	Authenticating,
	Authenticated,
	Closing,
	Closed,
	Failed = 8
}
