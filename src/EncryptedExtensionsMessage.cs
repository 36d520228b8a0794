using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// TLS Encrypted Extensions message class.
/// </summary>
internal class EncryptedExtensionsMessage : HandshakeMessage2, IExtensionCollection
{
	/// <summary> Type name </summary>
	public const string MessageName = "EncryptedExtensions";

	[FieldOnly]
	private Segment<TlsExtension> oneRttExtensions;

	private IExtensionCollection loggerContext;

	/// <summary>
	/// Initializes a new instance of <see cref="EncryptedExtensionsMessage"/> class.
	/// </summary>
	/// <param name="header">Handshake header.</param>
	/// <param name="extensions">TLS extensions.</param>
	public EncryptedExtensionsMessage(MessageHeader header, Segment<TlsExtension> extensions)
		: base(header)
	{
		// The header is null for a message built locally; otherwise it must carry the
		// EncryptedExtensions type.
		if (header != null && header.MessageType != RecordType.EncryptedExtensions)
			throw new ArgumentException(StringLookup.GetString(54819));

		this.oneRttExtensions = extensions;
		// The lookup is built once from the array given here.
		this.loggerContext = ExtensionCollection.Create(oneRttExtensions);
	}

	/// <summary>
	/// Initializes a new instance of <see cref="EncryptedExtensionsMessage"/> class.
	/// </summary>
	/// <param name="extensions">TLS extensions.</param>
	public EncryptedExtensionsMessage(Segment<TlsExtension> extensions)
		: this(null, extensions)
	{
	}

	/// <summary>
	/// Gets extensions.
	/// </summary>
	/// <returns>Extensions.</returns>
	public Segment<TlsExtension> Extensions
	{
		get
		{
			CheckDisposed();
			return oneRttExtensions;
		}
	}

	public IEnumerable<TlsExtension> GetExtensions(ExtensionType type)
	{
		CheckDisposed();
		return this.loggerContext.GetExtensions(type);
	}

	public int GetExtensionsLength()
	{
		CheckDisposed();
		return this.loggerContext.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		CheckDisposed();
		return this.loggerContext.HasExtension(type);
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55047);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteEncryptedExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override Int32 ComputeBodyLength()
	{
		// The body is a 2-byte extension list length followed by the extensions.
		return sizeof(UInt16) + this.GetExtensionsLength();
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.EncryptedExtensions;
	}
}
