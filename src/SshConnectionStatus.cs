/// <summary>
/// Status of an SSH connection, from the first identification line to the close.
/// </summary>
internal enum SshConnectionStatus
{
	Connecting,
	Negotiating,
	Authenticating,
	Connected,
	Disconnecting,
	Closed
}
