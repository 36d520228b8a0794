/// <summary>
/// Connection state of the SSH client session: Idle until Connect, Negotiating during a key
/// exchange, Ready between exchanges, and Closed once the connection is gone.
/// </summary>
internal enum SshSessionState
{
	Idle,
	Connecting,
	Negotiating,
	Ready,
	Closed
}
