using System;

/// <summary>
/// TLS Finished message class.
/// </summary>
internal class FinishedMessage : HandshakeMessage2
{
	/// <summary> Type name </summary>
	public const string MessageName = "Finished";

	[FieldOnly]
	private Segment<byte> hash;

	/// <summary>
	/// Initializes a new instance of <see cref="FinishedMessage"/> class.
	/// </summary>
	/// <param name="header">Handshake header.</param>
	/// <param name="hash">Message data verification key.</param>
	public FinishedMessage(MessageHeader header, Segment<byte> hash)
		: base(header)
	{
		// The header is null for a message built locally; otherwise it must carry the Finished
		// type.
		if (header != null && header.MessageType != RecordType.Finished)
			throw new ArgumentException(StringLookup.GetString(54819));
		// Verify data must be non-empty; its length is not checked here against any digest size.
		if (hash.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(55076));

		this.hash = hash;
	}

	/// <summary>
	/// Initializes a new instance of <see cref="FinishedMessage"/> class.
	/// </summary>
	/// <param name="hash">Message data verification key.</param>
	public FinishedMessage(Segment<byte> hash)
		: this(null, hash)
	{
	}

	/// <summary>
	/// Gets data verification key.
	/// </summary>
	/// <returns>Data verification key.</returns>
	public Segment<byte> VerifyData
	{
		get
		{
			CheckDisposed();
			return hash;
		}
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(908);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteKeyUpdateExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Int32 ComputeBodyLength()
	{
		// The body is exactly the verify data, with no length prefix.
		return VerifyData.Count;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.Finished;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}
}
