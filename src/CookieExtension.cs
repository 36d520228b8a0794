/*
 * Converts a TLS cookie extension between its typed form and the raw TlsExtension payload. The
 * payload is a two-byte outer length, then a two-byte cookie length, then the cookie bytes.
 * CastFrom parses that payload and is also handed out as ExtensionParser. BuildExtension defers
 * serialization to a writer delegate and refuses default instances, whose _isValid is false.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#pragma warning disable 1591

/// <summary>
/// cookie
/// </summary>
internal struct CookieExtension : IEquatable<CookieExtension>
{
	public const int MinCookieLength = 1;
	public const int MaxCookieLength = ushort.MaxValue;

	/// <summary>
	/// A single delegate instance, handed out through ExtensionParser for TlsExtension.Create to
	/// wrap in a TypedExtension.
	/// </summary>
	[FieldOnly]
	private static readonly Func<TlsExtension, CookieExtension> _extensionParser = new Func<TlsExtension, CookieExtension>(CastFrom);

	/// <summary>
	/// False in default(CookieExtension), and it also takes part in Equals and GetHashCode.
	/// </summary>
	[FieldOnly]
	private readonly bool _isValid;

	public CookieExtension(Segment<byte> cookie) : this()
	{
		if (cookie.IsNull)
		{
			throw new ArgumentNullException(nameof(cookie));
		}

		Cookie = cookie;
		_isValid = true;
	}

	public bool IsInitialized => _isValid;

	/// <summary>
	/// Cookie.
	/// </summary>
	public Segment<byte> Cookie { get; }

	public static Func<TlsExtension, CookieExtension> ExtensionParser => _extensionParser;

	public static implicit operator TlsExtension(CookieExtension cookieExtension)
	{
		return cookieExtension.BuildExtension();
	}

	public static explicit operator CookieExtension(TlsExtension extension)
	{
		return CastFrom(extension);
	}

	private static CookieExtension CastFrom(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.Cookie)
		{
			throw new InvalidCastException();
		}

		var cookie = extension.Data;
		IStreamBuffer reader = new BinaryBuffer(cookie);
		var extensionLength = reader.ReadUInt16BigEndian();
		// The outer length is checked only against this lower bound; leftover bytes are rejected
		// by the IsAtEnd check after the cookie is read.
		if (extensionLength < 4)
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		var cookieLength = reader.ReadUInt16BigEndian();
		if (cookieLength < MinCookieLength || cookieLength > MaxCookieLength)
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		var cookieData = ByteReaderExtensions.ReadBytes(reader, cookieLength);

		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		return new CookieExtension(cookieData);
	}

	public TlsExtension BuildExtension()
	{
		if (!IsInitialized)
		{
			ExceptionHelpers.ThrowInvalidType<CookieExtension>();
		}

		// Copied to a local because an anonymous function inside a struct cannot capture this.
		var cookie = Cookie;
		// Example: a 10-byte cookie gives 12 here, and the writer emits 2 + 2 + 10 = 14 bytes. The
		// base constructor records 4 + 12 = 16 for GetLength, which also counts the type code that
		// WriteTo adds.
		var bytesToWrite = (ushort) (cookie.Count + 2);
		var writerAction = new Action<BinaryBuffer>(writer =>
			{
				writer.WriteUInt16BigEndian(bytesToWrite);
				writer.WriteUInt16BigEndian((ushort) cookie.Count);
				ByteWriterExtensions.WriteBuffer(writer, cookie);
			});

		return new TypedExtension<CookieExtension>(ExtensionType.Cookie, this, writerAction, bytesToWrite);
	}

	public bool Equals(CookieExtension other)
	{
		return _isValid == other._isValid && Cookie.Equals(other.Cookie);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}

		return obj is CookieExtension && Equals((CookieExtension) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (_isValid.GetHashCode() * 397) ^ Cookie.GetHashCode();
		}
	}
}
