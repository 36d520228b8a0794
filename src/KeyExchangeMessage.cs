using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents the CertificateRequest handshake message.
/// </summary>
internal class KeyExchangeMessage
	: HandshakeMessage2, IExtensionCollection
{
	/// <summary>
	/// Name of message. Value: "<c>CertificateRequest</c>"
	/// </summary>
	public const string CertificateRequestName = "CertificateRequest";

	#region Data members

	/// <summary>
	/// Advertised extensions.
	/// </summary>
	[FieldOnly]
	private Segment<TlsExtension> extensions;

	/// <summary>
	/// Serialized request context.
	/// </summary>
	[FieldOnly]
	private Segment<byte> requestContext;

	/// <summary>
	/// Lookup over the advertised extensions.
	/// </summary>
	private IExtensionCollection extensionCollection;

	#endregion // Data members

	#region Construction

	/// <summary>
	/// Constructs new instance of <see cref="KeyExchangeMessage"/>.
	/// </summary>
	/// <param name="header">The message header, if already known.</param>
	/// <param name="requestContext">Request context serialization.</param>
	/// <param name="extensions">Advertised extensions.</param>
	public KeyExchangeMessage(
		MessageHeader header,
		Segment<byte> requestContext,
		Segment<TlsExtension> extensions)
		: base(header)
	{
		// A supplied header must carry the CertificateRequest type; a null header is accepted and
		// built later.
		if (header != null)
		{
			if (header.MessageType != RecordType.CertificateRequest)
				throw new ArgumentException(StringLookup.GetString(54819));
		}

		this.requestContext = requestContext;
		this.extensions = extensions;
		// The lookup is built once from the extensions given here and is not rebuilt afterwards.
		extensionCollection = ExtensionCollection.Create(extensions);
	}

	/// <summary>
	/// Constructs new instance of <see cref="KeyExchangeMessage"/>.
	/// </summary>
	/// <param name="requestContext">Request context serialization.</param>
	/// <param name="extensions">Advertised extensions.</param>
	public KeyExchangeMessage(
		Segment<byte> requestContext,
		Segment<TlsExtension> extensions)
		: this(null, requestContext, extensions)
	{
	}

	#endregion // Construction

	#region Properties

	/// <summary>
	/// Request context serialization.
	/// </summary>
	public Segment<byte> RequestContext
	{
		get
		{
			CheckDisposed();
			return requestContext;
		}
	}

	/// <summary>
	/// Advertised extensions.
	/// </summary>
	public Segment<TlsExtension> Extensions
	{
		get
		{
			CheckDisposed();
			return extensions;
		}
	}

	#endregion // Properties

	#region Extensions API

	/// <summary>
	/// Gets the extensions of specified <paramref name="type"/>.
	/// </summary>
	/// <param name="type">The <see cref="ExtensionType"/> to look for.</param>
	/// <returns>The extensions of specified type.</returns>
	public IEnumerable<TlsExtension> GetExtensions(ExtensionType type)
	{
		CheckDisposed();
		return extensionCollection.GetExtensions(type);
	}

	/// <summary>
	/// Gets the encoded length of the extensions in this message.
	/// </summary>
	/// <returns>The summed encoded length of the extensions, in bytes.</returns>
	public int GetExtensionsLength()
	{
		CheckDisposed();
		return extensionCollection.GetExtensionsLength();
	}

	/// <summary>
	/// Determines whether the extension of specified <paramref name="type"/> is advertised.
	/// </summary>
	/// <param name="type">The <see cref="ExtensionType"/> to test.</param>
	/// <returns><c>true</c> if extension of specified type is included,
	/// <c>false</c> otherwise.</returns>
	public bool HasExtension(ExtensionType type)
	{
		CheckDisposed();
		return extensionCollection.HasExtension(type);
	}

	#endregion Extensions API

	/// <summary>
	/// Determines whether the request context is present.
	/// </summary>
	public bool HasRequestContext()
	{
		CheckDisposed();
		// An empty context (the one in the handshake) counts as absent; only a request sent after the
		// handshake carries one.
		return !requestContext.IsEmpty;
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(329);
	}

	#region Object members

	/// <summary>
	/// Provides string representation of this message suitable for logging.
	/// </summary>
	/// <returns> This message's content suitable for logging.</returns>
	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteCertificateVerifyExtensions(this, new IndentedTextWriter()).ToString();
	}

	#endregion Object members

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override int ComputeBodyLength()
	{
		// A 1-byte context length, the context, a 2-byte extension list length and the extensions.
		return 1 + RequestContext.Count + sizeof(UInt16) + GetExtensionsLength();
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.CertificateRequest;
	}
}
