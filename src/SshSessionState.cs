/// <summary>
/// Connection state of the SSH client session: Idle until Connect, Connecting from Connect until
/// the first key exchange starts, Negotiating during a key exchange, Ready between exchanges, and
/// Closed once the connection is gone.
/// </summary>
internal enum SshSessionState
{
	Idle,
	Connecting,
	Negotiating,
	Ready,
	Closed
}
