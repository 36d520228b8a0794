using System;

/// <summary>
/// Represents the CertificateVerify handshake message.
/// </summary>
internal class CertificateVerifyMessage
	: HandshakeMessage2
{
	/// <summary>
	/// Name of message. Value: "<c>CertificateVerify</c>"
	/// </summary>
	public const string CertificateVerifyName = "CertificateVerify";

	private readonly CipherSuite signatureScheme;

	#region Data members

	/// <summary>
	/// Serialized signature.
	/// </summary>
	[FieldOnly]
	private Segment<byte> signature;

	#endregion // Data members

	#region Construction

	/// <summary>
	/// Constructs new instance of <see cref="CertificateVerifyMessage"/>.
	/// </summary>
	/// <param name="header">The message header, if already known.</param>
	/// <param name="signatureScheme">The signature scheme.</param>
	/// <param name="signature">Serialized signature.</param>
	public CertificateVerifyMessage(
		MessageHeader header,
		CipherSuite signatureScheme,
		Segment<byte> signature)
		: base(header)
	{
		if (header != null)
		{
			if (header.MessageType != RecordType.CertificateVerify)
				throw new ArgumentException(StringLookup.GetString(54819));
		}

		// The signature must be non-default; an empty one is accepted.
		if (signature.IsNull)
			throw new ArgumentException(StringLookup.GetString(11305));

		// The scheme is validated before any field is assigned, so an invalid scheme leaves no
		// partly built message.
		TlsValues.ValidateSignatureScheme(signatureScheme);
		this.signatureScheme = signatureScheme;
		this.signature = signature;
	}

	/// <summary>
	/// Constructs new instance of <see cref="CertificateVerifyMessage"/>.
	/// </summary>
	/// <param name="signatureScheme">The signature scheme.</param>
	/// <param name="signature">Serialized signature.</param>
	public CertificateVerifyMessage(
		CipherSuite signatureScheme,
		Segment<byte> signature)
		: this(null, signatureScheme, signature)
	{
	}

	#endregion Construction

	#region Properties

	/// <summary>
	/// The signature scheme.
	/// </summary>
	public CipherSuite SignatureScheme
	{
		get
		{
			CheckDisposed();
			return signatureScheme;
		}
	}

	/// <summary>
	/// Serialized signature.
	/// </summary>
	public Segment<byte> Signature
	{
		get
		{
			CheckDisposed();
			return signature;
		}
	}

	#endregion Properties

	public override string GetDescription()
	{
		return StringLookup.GetString(347);
	}

	public override string ToString()
	{
		return ExtensionWriters.WriteSessionTicketExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override int ComputeBodyLength()
	{
		// The 4 covers two bytes of signature scheme and two bytes of signature length ahead of
		// the signature bytes.
		return 4 + Signature.Count;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.CertificateVerify;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}
}
