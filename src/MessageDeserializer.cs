/*
 * Frames and parses handshake messages of one type, leaving the body layout to each subclass's
 * ReadBody. ReadEnvelope peeks the 4-byte header (a type byte and a 24-bit body length) and
 * rewinds. ReadFramedMessage then checks the body is complete, gives ReadBody a buffer of only the
 * body, stores header and body in Body, and returns the unread bytes. Short input yields the
 * header or nothing, so more bytes can be awaited.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents a general deserializer of messages and sets of extensions.
/// </summary>
internal abstract class MessageDeserializer<TMessage> : IBufferFactory
	where TMessage : HandshakeMessage2
{
	private const string s_invalidExtensionsLength = "Deserializer - invalid length of the extensions.";

	public const string UnexpectedExtensionMessage = "Deserializer - unexpected extension in message. {0}";

	/// <summary>
	/// Required to be non-null; ReadExtensions consults it to reject extension types not allowed
	/// for the message's header.
	/// </summary>
	private readonly ExtensionPolicy m_extensions;

	public ExtensionPolicy Context => m_extensions;

	protected MessageDeserializer( ExtensionPolicy extensions)
	{
		if (extensions == null)
			throw new ArgumentNullException(nameof(extensions));

		m_extensions = extensions;
	}

	protected abstract TMessage ReadBody( IStreamBuffer input, MessageHeader meta);

	/// <summary>
	/// Casts the message from Read to TResult; a message of another type makes the cast fail.
	/// </summary>
	public ParseResult<TResult> Read<TResult>( Segment<byte> input)
		where TResult : HandshakeMessage2
	{
		ParseResult<HandshakeMessage2> outcome = Read(input);

		return new ParseResult<TResult>(OptionExtensions.Select(outcome.Value, x => (TResult)(object)x), outcome.Remainder);
	}

	public virtual ParseResult<HandshakeMessage2> Read( Segment<byte> input)
	{
		IStreamBuffer protocols = new BinaryBuffer(input);
		// With no header, ConvertOutcome gives no message and all bytes as the remainder;
		// otherwise parsing starts at the rewound header.
		ParseResult<HandshakeMessage2> houseKeeping = ReadEnvelope(protocols);

		return houseKeeping.Next.Match(x => ReadRecordFrom(protocols, x), () => ConvertOutcome(houseKeeping));
	}

	/// <summary>
	/// The input must begin at the header, since ReadFramedMessage skips 4 bytes before the body.
	/// </summary>
	public virtual ParseResult<HandshakeMessage2> ReadRecord( Segment<byte> input, MessageHeader meta)
	{
		if (meta == null)
			throw new ArgumentNullException(nameof(meta));

		IStreamBuffer workflow = new BinaryBuffer(input);

		return ReadRecordFrom(workflow, meta);
	}

	public virtual ParseResult<HandshakeMessage2> ReadRecordFrom( IStreamBuffer input, MessageHeader meta)
	{
		if (input == null)
			throw new ArgumentNullException(nameof(input));

		return ReadFramedMessage(input, meta);
	}

	public ParseResult<TResult> ReadRecordFrom<TResult>( IStreamBuffer input, MessageHeader meta)
		where TResult : HandshakeMessage2
	{
		var rem = ReadRecordFrom(input, meta);

		return new ParseResult<TResult>(OptionExtensions.Select(rem.Value, x => (TResult)(object)x), rem.Remainder);
	}

	public virtual ParseResult<HandshakeMessage2> ReadMessages( Segment<byte> input)
	{
		IStreamBuffer workflow = new BinaryBuffer(input);

		return ReadEnvelope(workflow);
	}

	public virtual ParseResult<HandshakeMessage2> ReadMessagesFrom( IStreamBuffer input)
	{
		return ReadEnvelope(input);
	}

	public virtual HandshakeMessage2 ReadMessage( IStreamBuffer input, MessageHeader meta)
	{
		if (input == null)
			throw new ArgumentNullException(nameof(input));

		if (meta == null)
			throw new ArgumentNullException(nameof(meta));

		// There is no framing or length check here, so input must already be positioned at the
		// body.
		return ReadBody(input, meta);
	}

	protected virtual ParseResult<HandshakeMessage2> ReadEnvelope( IStreamBuffer input)
	{
		const int MinimalProtocolSize = 4;

		// A buffer of fewer than 4 bytes, such as 3, yields no header and all bytes as the
		// remainder.
		if (input.Length >= MinimalProtocolSize) {
			RecordType type = (RecordType) input.ReadByte();
			MessageHeader meta = new MessageHeader(type, ByteReaderExtensions.ReadUInt24(input));
			// Rewinds so the header stays unread and ReadFramedMessage can take Position2 as the
			// header start.
			input.Position2 -= MinimalProtocolSize;

			return new ParseResult<HandshakeMessage2>((Option<MessageHeader>) meta, ByteReaderExtensions.ReadRemaining(input));
		}

		return new ParseResult<HandshakeMessage2>(Option<MessageHeader>.Empty, ByteReaderExtensions.ReadRemaining(input));
	}

	protected virtual Segment<TlsExtension> ReadExtensions( IStreamBuffer input, MessageHeader meta)
	{
		if (ByteReaderExtensions.IsAtEnd(input))
			return Segment<TlsExtension>.Empty;

		ushort extensionsLength = input.ReadUInt16BigEndian();

		if (extensionsLength > input.Length)
			throw new Tls13DecodeErrorException(s_invalidExtensionsLength);

		int index = 0;
		List<TlsExtension> retval = new List<TlsExtension>();

		while (index < extensionsLength) {
			// index counts bytes in the block, 4 for type and length plus the data: a block length
			// of 9 with one 5-byte extension reaches 4, then 9.
			index += 4;

			if (index > extensionsLength)
				throw new Tls13DecodeErrorException(s_invalidExtensionsLength);

			ExtensionType t = (ExtensionType) input.ReadUInt16BigEndian();

			// ServerHello extensions skip the policy check; for other messages, a type not allowed
			// for the header throws an illegal-parameter error naming it.
			if (meta.MessageType != RecordType.ServerHello && !Context.IsAllowedForHeader(meta, t))
				throw new Tls13IllegalParameterException(StringUtilities.Format(UnexpectedExtensionMessage, new object[] { t }));

			ushort extensionLength = input.ReadUInt16BigEndian();
			index += extensionLength;

			if (index > extensionsLength)
				throw new Tls13DecodeErrorException(s_invalidExtensionsLength);

			// Steps back so raw holds the 2-byte length prefix plus the data for
			// TlsExtension.Create.
			input.Position2 -= 2;
			Segment<byte> raw = ByteReaderExtensions.ReadBytes(input, 2 + extensionLength);
			TlsExtension extension = TlsExtension.Create(t, raw, meta.MessageType);
			retval.Add(extension);
		}

		return (Segment<TlsExtension>) retval.ToArray();
	}

	private static ParseResult<HandshakeMessage2> ConvertOutcome(ParseResult<HandshakeMessage2> outcome)
	{
		return new ParseResult<HandshakeMessage2>(Option<HandshakeMessage2>.Empty, outcome.Remainder);
	}

	private ParseResult<HandshakeMessage2> ReadFramedMessage(IStreamBuffer input, MessageHeader meta)
	{
		int start = input.Position2;
		int bodyStart = input.Position2 + 4;
		// Counts bytes after the header: a header at 0, Length 12 and BodyLength 10 give 8, so the
		// body is incomplete.
		int available = input.Length - bodyStart;

		// The header's 24-bit length is held in BodyLength. If the body is not complete, a
		// protected record fails, otherwise the header and all input are returned so more bytes
		// can be awaited.
		if (available < (int) meta.BodyLength) {
			if (meta.IsProtected)
				throw new Tls13Exception("Insufficient datagram size.", (Option<CipherSpec2>) new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.UnexpectedMessage));
			return new ParseResult<HandshakeMessage2>((Option<MessageHeader>) meta, ByteReaderExtensions.ReadRemaining(input));
		}

		Segment<byte> preview = ByteReaderExtensions.ReadRemaining(input).Slice(4, (int) meta.BodyLength);

		// A fresh buffer over exactly BodyLength bytes keeps ReadBody out of the next message and
		// lets IsAtEnd mark the body's end.
		IStreamBuffer inputPay = new BinaryBuffer(preview);
		TMessage value = ReadBody(inputPay, meta);
		int total = (int) meta.BodyLength + 4;

		Segment<byte> raw = input.GetBufferView().Slice(start, total);
		value.Body = (Segment<byte>) raw.ToArray();
		// The remainder starts after header and body, ready for the next message.
		return new ParseResult<HandshakeMessage2>((Option<HandshakeMessage2>) (HandshakeMessage2) value, ByteReaderExtensions.ReadRemaining(input).Slice(total));
	}
}
