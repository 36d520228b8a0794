/// <summary>
/// A handshake message with no body: Length is just the four-byte header, WriteTo emits only that
/// header, and parsing reads nothing.
/// </summary>
internal class ServerHelloDoneMessage : HandshakeMessage3
{
	public override int Length
	{
		get { return 4; }
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer, offset);
	}

	public ServerHelloDoneMessage (byte [] buffer, int offset, int length) :
		base (TlsContentType2.ServerHelloDone)
	{
	}

	public ServerHelloDoneMessage () : base (TlsContentType2.ServerHelloDone)
	{
	}
}
