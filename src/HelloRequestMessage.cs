/// <summary>
/// A HelloRequest handshake message with no body: Length is just the 4-byte header, and parsing
/// reads nothing.
/// </summary>
internal class HelloRequestMessage : HandshakeMessage3
{
	public override int Length
	{
		get { return 4; }
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer, offset);
	}

	public HelloRequestMessage(byte[] buffer, int offset, int length)
		: base(TlsContentType2.HelloRequest)
	{
	}

	public HelloRequestMessage()
		: base(TlsContentType2.HelloRequest)
	{
	}
}
