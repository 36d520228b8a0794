/*
 * Serializes a message as a type byte, the header's stored 24-bit BodyLength, then the body a
 * subclass writes; BodyLength is not recomputed from the written body.
 */
using System;

/// <summary>
/// Represents a general serializer of messages and sets of extensions.
/// </summary>
internal abstract class MessageSerializer<TMessage> : IBufferConverter
	where TMessage : HandshakeMessage2
{
	protected abstract void WriteBody( BinaryBuffer output, TMessage value);

	public Segment<byte> Serialize( HandshakeMessage2 value)
	{
		if (value == null)
			throw new ArgumentNullException(nameof(value));

		// Requires the exact type TMessage, so an instance of a derived type is rejected.
		if (value.GetType() != typeof(TMessage))
			throw new ArgumentException(nameof(value));

		BinaryBuffer output = new BinaryBuffer();
		WriteHeader(output, value.Header);

		TMessage message = (TMessage) value;
		WriteBody(output, message);

		return (Segment<byte>) output.ToArray();
	}

	protected virtual void WriteHeader( BinaryBuffer output, MessageHeader header)
	{
		output.WriteByte((byte) header.MessageType);
		ByteWriterExtensions.WriteUInt24(output, header.BodyLength);
	}

	/// <summary>
	/// Subclasses use this for the 2-byte-prefixed extension block; both arguments must be
	/// non-null.
	/// </summary>
	protected virtual void WriteExtensions( BinaryBuffer output, IExtensionCollection extensions)
	{
		if (output == null)
			throw new ArgumentNullException(StringLookup.GetString(58757));

		if (extensions == null)
			throw new ArgumentNullException(StringLookup.GetString(53445));

		// The 2-byte prefix holds GetExtensionsLength(), and each extension then writes itself.
		int extensionsLength = extensions.GetExtensionsLength();
		output.WriteUInt16BigEndian((ushort) extensionsLength);

		extensions.Extensions.ForEach(val => val.WriteTo(output));
	}
}
