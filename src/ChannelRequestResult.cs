/// <summary>
/// State of a channel request sent with want-reply: Pending until the peer answers with SUCCESS
/// or FAILURE.
/// </summary>
internal enum ChannelRequestResult
{
	Pending,
	Success,
	Failure
}
