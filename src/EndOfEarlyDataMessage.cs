/// <summary>
/// Represents the EndOfEarlyData handshake message.
/// </summary>
internal class EndOfEarlyDataMessage
	: HandshakeMessage2
{
	/// <summary>
	/// No header is passed, so Header is built on first access from GetMessageType and
	/// ComputeBodyLength, which gives type EndOfEarlyData and a body length of 0.
	/// </summary>
	public EndOfEarlyDataMessage()
	{
	}

	public override bool IsEmpty
	{
		get
		{
			CheckDisposed();
			return true;
		}
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55004);
	}

	/// <summary>
	/// Double dispatch calls the visitor overload typed for this message.
	/// </summary>
	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override int ComputeBodyLength()
	{
		return 0;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.EndOfEarlyData;
	}
}
