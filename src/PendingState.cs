/// <summary>
/// Shared handshake record of the first ClientHello and first ServerHello, both starting empty so
/// that the first arrival of each can be detected.
/// </summary>
internal class PendingState
{
	public PendingState()
	{
		ReadState = Option<ClientHelloMessage>.Empty;
		WriteState = Option<ServerHelloMessage>.Empty;
	}

	public Option<ClientHelloMessage> ReadState { get; set; }

	public Option<ServerHelloMessage> WriteState { get; set; }
}
