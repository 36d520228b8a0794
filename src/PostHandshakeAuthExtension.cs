/*
 * Represents the post-handshake auth extension, whose body is empty, and converts it to and from
 * TlsExtension. Parsing accepts only a zero length with nothing after it. ToExtension hands
 * TypedExtension a shared static writer that emits that zero length.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct PostHandshakeAuthExtension : IEquatable<PostHandshakeAuthExtension>
{
	/// <summary>
	/// Set on the first ToExtension call and reused afterward, so later conversions do not allocate
	/// a new delegate.
	/// </summary>
	private static Action<BinaryBuffer> s_writeExtensionDataAction;

	[FieldOnly]
	private static Func<TlsExtension, PostHandshakeAuthExtension> s_fromExtensionFunc = FromExtension;

	public static Func<TlsExtension, PostHandshakeAuthExtension> Parser => s_fromExtensionFunc;

	#region IEquatable

	public bool Equals(PostHandshakeAuthExtension other)
	{
		// The type carries no data, so any two instances compare equal.
		return true;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PostHandshakeAuthExtension && Equals((PostHandshakeAuthExtension)obj);
	}

	public override int GetHashCode()
	{
		// Hashing on the type gives every instance the same hash, which is consistent with Equals.
		return GetType().GetHashCode();
	}

	#endregion

	#region Conversion

	public static implicit operator TlsExtension(PostHandshakeAuthExtension postHandshakeAuthExtension)
	{
		return postHandshakeAuthExtension.ToExtension();
	}

	public static implicit operator PostHandshakeAuthExtension(TlsExtension extension)
	{
		return FromExtension(extension);
	}

	private static PostHandshakeAuthExtension FromExtension(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.PostHandshakeAuth)
			throw new InvalidCastException();

		IStreamBuffer buffer = new BinaryBuffer(extension.Data);
		var length = buffer.ReadUInt16BigEndian();
		// Data must be exactly 00 00; a nonzero length or extra trailing bytes both fail decoding.
		if (length != 0 || !ByteReaderExtensions.IsAtEnd(buffer))
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));

		return new PostHandshakeAuthExtension();
	}

	public TlsExtension ToExtension()
	{
		var ext = this;
		if (s_writeExtensionDataAction == null)
			s_writeExtensionDataAction = WriteExtensionData;

		return new TypedExtension<PostHandshakeAuthExtension>(ExtensionType.PostHandshakeAuth, ext, s_writeExtensionDataAction, 0);
	}

	private static void WriteExtensionData(BinaryBuffer buffer)
	{
		buffer.WriteUInt16BigEndian(0);
	}

	#endregion
}
