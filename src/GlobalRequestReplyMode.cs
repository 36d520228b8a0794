/// <summary>
/// Where the port of a port-forwarding global request is found once the server accepts it: in
/// the request itself, or (when port 0 was asked for) in the server's reply. None for requests
/// that bind no port.
/// </summary>
internal enum GlobalRequestReplyMode
{
	None,
	PortInRequest,
	PortInReply
}
