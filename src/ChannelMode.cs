/// <summary>
/// Says which side of the connection a channel acts for.
/// </summary>
internal enum ChannelMode
{
	Client,
	Server
}
