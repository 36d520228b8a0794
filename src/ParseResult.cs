/// <summary>
/// Holds the outcome of reading a message: its header, the message itself and the unread rest.
/// </summary>
internal class ParseResult<TMessage>
	where TMessage : HandshakeMessage2
{
	/// <summary>
	/// A null option is treated as empty; Next is derived from the message's own header.
	/// </summary>
	public ParseResult( Option<TMessage> value, Segment<byte> remainder)
	{
		value = value ?? Option<TMessage>.Empty;
		Value = value;
		Next = OptionExtensions.Select(value, x => x.Header);
		Remainder = remainder;
	}

	/// <summary>
	/// Used when only a header is known, for example when the message body is incomplete.
	/// </summary>
	public ParseResult( Option<MessageHeader> next, Segment<byte> remainder)
	{
		next = next ?? Option<MessageHeader>.Empty;
		Next = next;
		Value = Option<TMessage>.Empty;
		Remainder = remainder;
	}

	public Option<MessageHeader> Next { get; private set; }

	public Option<TMessage> Value { get; private set; }

	public Segment<byte> Remainder { get; private set; }
}
