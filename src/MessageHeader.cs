using System;

/// <summary>
/// TLS Handshake Header.
/// </summary>
internal class MessageHeader
{
	/// <summary>
	/// Header length takes 4 bytes - 1 for the message type, 3 for the encoded length
	/// </summary>
	public const int HeaderLength = 4;

	private Segment<byte> lengthInBytes;
	private RecordType type;
	private UInt24 length;

	/// <summary>
	/// Constructs a new instance of <see cref="MessageHeader"/>.
	/// </summary>
	/// <param name="type">Type of handshake message.</param>
	/// <param name="length">Length of the handshake message.</param>
	public MessageHeader(RecordType type, UInt24 length)
	{
		// The type is validated before anything is stored, so an invalid type leaves no half-built
		// header.
		TlsValues.ValidateHandshakeType(type);
		this.MessageType = type;
		// This property holds the message length passed in, not a protocol version.
		this.BodyLength = length;
	}

	/// <summary>
	/// Gets or sets the type of the handshake message.
	/// </summary>
	public RecordType MessageType
	{
		get { return type; }
		private set { type = value; }
	}

	/// <summary>
	/// Gets or sets the length of the handshake message.
	/// </summary>
	public UInt24 BodyLength
	{
		get { return length; }
		private set { length = value; }
	}

	/// <summary>
	/// Gets or sets encoded bytes representing the handshake length.
	/// </summary>
	public Segment<byte> LengthBytes
	{
		get { return lengthInBytes; }
		set
		{
			// Accepts only empty or exactly HeaderLength bytes: 1 type byte plus 3 length bytes.
			if (!(value.IsEmpty || value.Count == HeaderLength))
				throw new ArgumentException(StringLookup.GetString(26928));

			lengthInBytes = value;
		}
	}

	public bool IsProtected
	{
		get
		{
			// Only these five types report true; every other type reports false.
			switch (MessageType)
			{
				case RecordType.ClientHello:
				case RecordType.ServerHello:
				case RecordType.EndOfEarlyData:
				case RecordType.Finished:
				case RecordType.KeyUpdate:
					return true;
				default:
					return false;
			}
		}
	}

	/// <summary>
	/// Returns readable version of the object.
	/// </summary>
	/// <returns>Readable version of the object.</returns>
	public override string ToString()
	{
		IndentedTextWriter printer = new IndentedTextWriter();
		printer.WriteBlockHeader(StringLookup.GetString(55257));
		printer.WriteKeyValueLine(StringLookup.GetString(55247), TlsValues.GetHandshakeTypeName(MessageType));
		printer.WriteKeyValueLine(StringLookup.GetString(58145), BodyLength);
		return printer.EndList().ToString();
	}
}
