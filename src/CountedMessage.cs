/*
 * A handshake message that carries only a declared body length: the constructor rejects negative
 * values, and Count and ComputeBodyLength return that value. Empty is a shared zero-length
 * instance.
 */
using System;

internal class CountedMessage : HandshakeMessage2
{
	private readonly Int32 didEncodedBodyLength;

	public CountedMessage()
		: this(0)
	{
	}

	/// <summary>
	/// Initializes a new instance of <see cref="CountedMessage"/> class.
	/// </summary>
	public CountedMessage(Int32 encodedBodyLength)
	{
		if (encodedBodyLength < 0)
			throw new ArgumentOutOfRangeException(StringLookup.GetString(55158));

		this.didEncodedBodyLength = encodedBodyLength;
	}

	public Int32 Count
	{
		get
		{
			CheckDisposed();
			return didEncodedBodyLength;
		}
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55066);
	}

	protected override Int32 ComputeBodyLength()
	{
		return Count;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.MoreData;
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		// This message type is never dispatched to a visitor.
		throw new InvalidOperationException();
	}

	public static CountedMessage Empty = new CountedMessage();
}
