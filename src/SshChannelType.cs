/// <summary>
/// Kind of channel the client opens: an interactive session, a direct TCP/IP tunnel, or a
/// connection forwarded from the server.
/// </summary>
internal enum SshChannelType
{
	Session,
	DirectTcpip,
	ForwardedTcpip
}
