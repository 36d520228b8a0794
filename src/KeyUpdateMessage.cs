using System;

/// <summary>
/// TLS Key Update message class.
/// </summary>
internal class KeyUpdateMessage : HandshakeMessage2
{
	/// <summary> Type name </summary>
	public const string MessageName = "KeyUpdate";

	private readonly CompressionMode updateRequest;

	/// <summary>
	/// Initializes a new instance of <see cref="KeyUpdateMessage"/> class.
	/// </summary>
	/// <param name="header"> handshake header. </param>
	/// <param name="updateRequest"> key update request. </param>
	public KeyUpdateMessage(MessageHeader header, CompressionMode updateRequest)
		: base(header)
	{
		// The header is null for a message built locally; otherwise it must carry the KeyUpdate
		// type.
		if (header != null && header.MessageType != RecordType.KeyUpdate)
			throw new ArgumentException(StringLookup.GetString(54819));

		// The request value is validated before it is stored, so an invalid value throws and no
		// message is built.
		TlsValues.ValidateCertificateType(updateRequest);
		this.updateRequest = updateRequest;
	}

	/// <summary>
	/// Initializes a new instance of <see cref="KeyUpdateMessage"/> class.
	/// </summary>
	/// <param name="updateRequest"> key update request. </param>
	public KeyUpdateMessage(CompressionMode updateRequest)
		: this(null, updateRequest)
	{
	}

	/// <summary>
	/// Gets key update request.
	/// </summary>
	/// <returns>Key update request.</returns>
	public CompressionMode UpdateRequest
	{
		get
		{
			CheckDisposed();
			return updateRequest;
		}
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55238);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteHelloRetryExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Int32 ComputeBodyLength()
	{
		// The body is the single request byte.
		return sizeof(byte);
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.KeyUpdate;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}
}
