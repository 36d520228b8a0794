using System;

/// <summary>
/// TLS End Of Early Data message class.
/// </summary>
internal class EndOfEarlyDataMessage2 : HandshakeMessage2
{
	/// <summary>
	/// Initializes a new instance of <see cref="EndOfEarlyDataMessage2"/> class.
	/// </summary>
	/// <param name="header">Handshake header.</param>
	public EndOfEarlyDataMessage2(MessageHeader header)
		: base(header)
	{
		// The header is null for a message built locally; otherwise it must carry the
		// EndOfEarlyData type.
		if (header != null && header.MessageType != RecordType.EndOfEarlyData)
			throw new ArgumentException(StringLookup.GetString(54819));
	}

	/// <summary>
	/// Initializes a new instance of <see cref="EndOfEarlyDataMessage2"/> class.
	/// </summary>
	public EndOfEarlyDataMessage2()
		: this(null)
	{
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55091);
	}

	/// <summary>
	/// This message carries no body, so its encoded length is always zero.
	/// </summary>
	protected override Int32 ComputeBodyLength()
	{
		return 0;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.EndOfEarlyData;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}
}
