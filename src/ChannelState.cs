/// <summary>
/// Two states, 1 and 2, so the default 0 is neither of them.
/// </summary>
internal enum ChannelState
{
	Open = 1,
	Closed
}
