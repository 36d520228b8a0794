/// <summary>
/// Says whether a HashComputer2 computes a plain hash or an HMAC.
/// </summary>
internal enum ChannelMode
{
	Plain,
	Hmac
}
