using System;

/// <summary>
/// Base class of TLS 1.3 handshake messages.
/// </summary>
internal abstract class HandshakeMessage2 : IDisposable
{
	private bool disposed;
	private MessageHeader header;
	private Segment<byte> body;

	/// <summary>
	/// Gets the description of this message.
	/// </summary>
	public abstract string GetDescription();

	/// <summary>
	/// Computes the length of the message body.
	/// </summary>
	protected abstract int ComputeBodyLength();

	/// <summary>
	/// Gets the type of this message.
	/// </summary>
	protected abstract RecordType GetMessageType();

	/// <summary>
	/// Lets the <paramref name="visitor"/> process this message.
	/// </summary>
	protected abstract Tls13Result<HandshakeContext> Accept(IStreamEntry visitor);

	/// <summary>
	/// A null header is allowed and is built lazily from the message type and body length on first
	/// access.
	/// </summary>
	protected HandshakeMessage2(MessageHeader header)
	{
		this.header = header;
		disposed = false;
	}

	protected HandshakeMessage2()
		: this(null)
	{
	}

	/// <summary>
	/// Message header; created on first access if not supplied.
	/// </summary>
	public MessageHeader Header
	{
		get
		{
			CheckDisposed();
			// The header is cached after first creation, so later changes to the body length do
			// not rebuild it.
			return header ?? (header = CreateHeader());
		}
	}

	/// <summary>
	/// Message body.
	/// </summary>
	public virtual Segment<byte> Body
	{
		get
		{
			CheckDisposed();
			return body;
		}
		set
		{
			CheckDisposed();
			body = value;
			UpdateHeaderLength();
		}
	}

	/// <summary>
	/// View of the message body.
	/// </summary>
	public virtual Segment<byte> BodyView
	{
		get
		{
			CheckDisposed();
			return Body;
		}
	}

	/// <summary>
	/// Is this message empty?
	/// </summary>
	public virtual bool IsEmpty
	{
		get
		{
			CheckDisposed();
			return false;
		}
	}

	/// <summary>
	/// Unlike HandshakeState, this does not guard against a second call, so Dispose(true) runs each
	/// time.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		disposed = true;
	}

	public virtual Tls13Result<HandshakeContext> Visit(IStreamEntry visitor)
	{
		CheckDisposed();
		if (visitor == null)
			throw new ArgumentNullException(StringLookup.GetString(54835));

		return Accept(visitor);
	}

	public override string ToString()
	{
		CheckDisposed();
		return GetDescription();
	}

	protected virtual MessageHeader CreateHeader()
	{
		CheckDisposed();
		return new MessageHeader(GetMessageType(), (UInt24)ComputeBodyLength());
	}

	protected virtual void Dispose(bool disposing)
	{
	}

	protected virtual void CheckDisposed()
	{
		if (disposed)
			ExceptionHelpers.ThrowDisposed(GetType());
	}

	private void UpdateHeaderLength()
	{
		// Setting Body goes through Header, which creates the header first if none was supplied.
		Header.LengthBytes = body.IsNull ? Segment<byte>.Empty : body.Slice(0, 4);
	}
}
