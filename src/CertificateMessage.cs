using System;

/// <summary>
/// Represents the Certificate handshake message.
/// </summary>
internal class CertificateMessage
	: HandshakeMessage2
{
	/// <summary>
	/// Name of message. Value: "<c>Certificate</c>"
	/// </summary>
	public const string CertificateName = "Certificate";

	#region Data members

	/// <summary>
	/// Serialized certificate list.
	/// </summary>
	[FieldOnly]
	private Segment<byte> certificateList;
	/// <summary>
	/// List of <see cref="CertificateEntry"/>'s.
	/// </summary>
	[FieldOnly]
	private Segment<CertificateEntry> certificateEntries;

	#endregion // Data members

	#region Construction

	/// <summary>
	/// Constructs new instance of <see cref="CertificateMessage"/>.
	/// </summary>
	/// <param name="header">The message header, if already known.</param>
	/// <param name="certificateList">Serialized certificate list.</param>
	/// <param name="certificateEntries">The certificates.</param>
	public CertificateMessage(
		MessageHeader header,
		Segment<byte> certificateList,
		Segment<CertificateEntry> certificateEntries)
		: base(header)
	{
		// A supplied header must carry the Certificate type; a null header is accepted and built
		// later.
		if (header != null && header.MessageType != RecordType.Certificate)
			throw new ArgumentException(StringLookup.GetString(54819));

		this.certificateList = certificateList;
		this.certificateEntries = certificateEntries;
	}

	/// <summary>
	/// Constructs new instance of <see cref="CertificateMessage"/>.
	/// </summary>
	/// <param name="certificateList">Serialized certificate list.</param>
	/// <param name="certificateEntries">The certificates.</param>
	public CertificateMessage(
		Segment<byte> certificateList,
		Segment<CertificateEntry> certificateEntries)
		: this(null, certificateList, certificateEntries)
	{
	}

	#endregion // Construction

	#region Properties

	/// <summary>
	/// Serialized certificate list.
	/// </summary>
	public Segment<byte> CertificateList
	{
		get
		{
			CheckDisposed();
			return certificateList;
		}
	}

	/// <summary>
	/// List of <see cref="CertificateEntry"/>'s.
	/// </summary>
	public Segment<CertificateEntry> CertificateEntries
	{
		get
		{
			CheckDisposed();
			return certificateEntries;
		}
	}

	#endregion Properties

	protected override int ComputeBodyLength()
	{
		// Example: a 0-byte context and 100 bytes of entries give 1 + 0 + 3 + 100 = 104 bytes,
		// with one byte for the context length and three for the list length.
		return 1 + CertificateList.Count + 3 + SizeExtensions.TotalSize(CertificateEntries);
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.Certificate;
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(167);
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	public override string ToString()
	{
		return ExtensionWriters.WriteCertificateRequestExtensions(this, new IndentedTextWriter()).ToString();
	}
}
