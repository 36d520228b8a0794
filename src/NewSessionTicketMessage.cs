using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// TLS New Session Ticket message class.
/// </summary>
internal class NewSessionTicketMessage : HandshakeMessage2, IExtensionCollection
{
	/// <summary> Type name </summary>
	public const string MessageName = "NewSessionTicket";

	/// <summary> Ticket lifetime. </summary>
	private readonly UInt32 ticketLifetime;

	private readonly UInt32 ticketAgeAdd;

	[FieldOnly]
	private Segment<byte> ticketNonce;

	[FieldOnly]
	private Segment<byte> ticket;

	[FieldOnly]
	private Segment<TlsExtension> messageExtensions;

	private IExtensionCollection loggerContext;

	/// <summary>
	/// Initializes a new instance of <see cref="NewSessionTicketMessage"/> class.
	/// </summary>
	/// <param name="header"> handshake header. </param>
	/// <param name="ticketLifetime"></param>
	/// <param name="ticketAgeAdd"></param>
	/// <param name="ticketNonce"></param>
	/// <param name="ticket"></param>
	/// <param name="extensions"> TLS extensions. </param>
	public NewSessionTicketMessage(MessageHeader header, UInt32 ticketLifetime,
		UInt32 ticketAgeAdd, Segment<byte> ticketNonce, Segment<byte> ticket,
		Segment<TlsExtension> extensions)
		: base(header)
	{
		if (header != null)
		{
			if (header.MessageType != RecordType.NewSessionTicket)
				throw new ArgumentException(StringLookup.GetString(54819));
		}
		// The ticket must be non-empty. The nonce and extensions may be empty.
		if (ticket.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(60554));

		this.ticketLifetime = ticketLifetime;
		this.ticketAgeAdd = ticketAgeAdd;
		this.ticketNonce = ticketNonce;
		this.ticket = ticket;
		this.messageExtensions = extensions;
		this.loggerContext = ExtensionCollection.Create(messageExtensions);
	}

	/// <inheritdoc cref="NewSessionTicketMessage(MessageHeader,UInt32,UInt32,Segment{byte},Segment{byte},Segment{TlsExtension})"/>
	public NewSessionTicketMessage(UInt32 ticketLifetime,
		UInt32 ticketAgeAdd, Segment<byte> ticketNonce, Segment<byte> ticket,
		Segment<TlsExtension> extensions)
		: this(null, ticketLifetime, ticketAgeAdd, ticketNonce, ticket, extensions)
	{
	}

	/// <summary>
	/// Gets ticket lifetime.
	/// </summary>
	/// <returns>Ticket lifetime.</returns>
	public UInt32 TicketLifetime
	{
		get
		{
			CheckDisposed();
			return ticketLifetime;
		}
	}
	/// <summary>
	/// Gets ticket age add.
	/// </summary>
	/// <returns>Ticket age add.</returns>
	public UInt32 TicketAgeAdd
	{
		get
		{
			CheckDisposed();
			return ticketAgeAdd;
		}
	}
	/// <summary>
	/// Gets ticket nonce.
	/// </summary>
	/// <returns>Ticket nonce.</returns>
	public Segment<byte> TicketNonce
	{
		get
		{
			CheckDisposed();
			return ticketNonce;
		}
	}
	/// <summary>
	/// Gets ticket.
	/// </summary>
	/// <returns>Ticket.</returns>
	public Segment<byte> Ticket
	{
		get
		{
			CheckDisposed();
			return ticket;
		}
	}

	public TicketSettings ToTicket()
	{
		CheckDisposed();
		// Builds settings from the four ticket fields; the extensions are not carried over.
		return new TicketSettings(TicketLifetime, TicketAgeAdd, TicketNonce, Ticket);
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55292);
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
			return messageExtensions;
		}
	}

	public IEnumerable<TlsExtension> GetExtensions(ExtensionType expectedType)
	{
		CheckDisposed();
		return loggerContext.GetExtensions(expectedType);
	}

	public int GetExtensionsLength()
	{
		CheckDisposed();
		return loggerContext.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		CheckDisposed();
		return this.loggerContext.HasExtension(type);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteNewSessionTicketExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Int32 ComputeBodyLength()
	{
		// 9 is 4 lifetime bytes + 4 age-add bytes + 1 nonce length byte. Then come the ticket with
		// its 2-byte prefix, the nonce, and a 2-byte extension prefix.
		return 9 +
			Ticket.Count +
			sizeof(UInt16) +
			TicketNonce.Count +
			sizeof(UInt16) +
			this.GetExtensionsLength();
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.NewSessionTicket;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}
}
