/// <summary>
/// Lifecycle steps from None (0) through Closed (4), then Failed (5).
/// </summary>
internal enum ChannelStatus
{
	None,
	Opening,
	Open,
	Closing,
	Closed,
	Failed
}
