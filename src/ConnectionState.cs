/// <summary>
/// Values 0, 1, 2 and 5; the numbers 3 and 4 have no member.
/// </summary>
internal enum ConnectionState
{
	Idle = 0,
	Connecting = 1,
	Connected = 2,
	Disconnected = 5
}
