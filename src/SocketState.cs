/// <summary>
/// Open or closed socket state; zero, the default, means Closed.
/// </summary>
internal enum SocketState
{
	Closed,
	Open
}
