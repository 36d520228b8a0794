/*
 * Models a list of host names and converts it to and from a TLS ServerName extension. Parse reads
 * a 16-bit extension length and a 16-bit list length, then entries made of a one-byte type, a
 * 16-bit name length and the name text. ToExtension computes the same lengths up front and hands a
 * body writer to TypedExtension. An extension length of zero maps to the shared Empty value, which
 * has HasValue true but no names and serializes back to an empty body.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct ServerNameExtension : IEquatable<ServerNameExtension>
{
	private const ushort HostNameType = 0;
	public const int MinListCount = 1;
	public const int MaxListLength = 65535;
	public const int MinNameLength = 1;
	public const int MaxNameLength = 65535;
	public const int MinEntryCount = 1;
	public const int ListLengthSize = 2;
	public const int NameTypeSize = 2;

	private bool hasValue;
	private Segment<HostName> names;

	/// <summary>
	/// Built through the private string constructor, so it counts as set while holding no names.
	/// </summary>
	private static ServerNameExtension Empty = new ServerNameExtension(string.Empty);
	private static Func<TlsExtension, ServerNameExtension> parser = new Func<TlsExtension, ServerNameExtension>(Parse);
	private static Func<IStreamBuffer, HostName> nameReader = new Func<IStreamBuffer, HostName>(ReadName);

	/// <summary>
	/// Wraps one name in a single-element list so the list constructor's checks apply.
	/// </summary>
	public ServerNameExtension(HostName name) : this((Segment<HostName>)new HostName[]
	{
		name
	})
	{
	}

	public ServerNameExtension(Segment<HostName> names) : this()
	{
		if (names.IsEmpty)
		{
			throw new ArgumentNullException(StringLookup.GetString(54474));
		}
		// Every name must be set, and one unset entry rejects the whole list.
		foreach (HostName name in names)
		{
			if (!name.IsSet)
			{
				throw new ArgumentException(StringLookup.GetString(54464));
			}
		}
		this.names = names;
		this.hasValue = true;
	}

	private ServerNameExtension(string name)
	{
		if (name == string.Empty)
		{
			this.names = Segment<HostName>.Empty;
			this.hasValue = true;
			return;
		}
		// Any non-empty string is routed through the public constructors and their checks.
		this = new ServerNameExtension(new HostName(name));
	}

	public Segment<HostName> Names
	{
		get
		{
			return this.names;
		}
	}

	public bool HasValue
	{
		get
		{
			return this.hasValue;
		}
	}

	public static Func<TlsExtension, ServerNameExtension> Parser
	{
		get
		{
			return parser;
		}
	}

	public static implicit operator TlsExtension(ServerNameExtension sniExtension)
	{
		return sniExtension.ToExtension();
	}

	public static explicit operator ServerNameExtension(TlsExtension @extension)
	{
		return Parse(@extension);
	}

	private static ServerNameExtension Parse(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.ServerName)
		{
			throw new InvalidCastException();
		}
		Segment<byte> data = extension.Data;
		IStreamBuffer reader = new BinaryBuffer(data);
		ushort extensionLength = reader.ReadUInt16BigEndian();
		if (extensionLength == 0)
		{
			return Empty;
		}
		if (extensionLength < 4)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		int listLength = reader.ReadUInt16BigEndian();
		// The list must span exactly the rest of the data. The 4 header bytes (extension length
		// and list length) plus the list bytes must equal the whole buffer.
		if (listLength < MinListCount || listLength > MaxListLength || 4 + listLength != data.Count)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		Segment<HostName> names = ByteReaderExtensions.ReadList<HostName>(reader, nameReader, listLength);
		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		return new ServerNameExtension(names);
	}

	public TlsExtension ToExtension()
	{
		ServerNameBodyWriter bodyWriter = new ServerNameBodyWriter();
		if (!this.HasValue)
		{
			ExceptionHelpers.ThrowInvalidType<ServerNameExtension>();
		}
		if (this.names.IsEmpty)
		{
			// An empty list writes nothing and declares a length of 0, mirroring the zero-length
			// case in Parse.
			return new TypedExtension<ServerNameExtension>(ExtensionType.ServerName, this, writer => { }, 0);
		}
		bodyWriter.names = this.Names;
		// Each entry costs a type byte, two length bytes and the name. One 11-character name gives
		// a list length of 14 and an extension length of 16.
		bodyWriter.listLength = (ushort)bodyWriter.names.Aggregate(0, (total, name) => total + 1 + 2 + name.Length);
		bodyWriter.extensionLength = (ushort)(bodyWriter.listLength + 2);
		return new TypedExtension<ServerNameExtension>(ExtensionType.ServerName, this, new Action<BinaryBuffer>(bodyWriter.WriteBody), bodyWriter.extensionLength);
	}

	public bool Equals(ServerNameExtension other)
	{
		return this.Names.Equals(other.Names);
	}

	public override bool Equals(object obj)
	{
		if (object.ReferenceEquals(null, obj))
		{
			return false;
		}
		if (!(obj is ServerNameExtension))
		{
			return false;
		}
		return this.Equals((ServerNameExtension)obj);
	}

	public override int GetHashCode()
	{
		return this.Names.GetHashCode();
	}

	private static HostName ReadName(IStreamBuffer reader)
	{
		byte nameType = reader.ReadByte();
		if (nameType != HostNameType)
		{
			// Only the host-name type 0 is accepted. Any other type raises an illegal-parameter
			// error rather than a decode error.
			throw new Tls13IllegalParameterException(StringLookup.GetString(54503));
		}
		int length = reader.ReadUInt16BigEndian();
		if (length < MinNameLength || length > MaxNameLength)
		{
			throw new Tls13DecodeErrorException(StringLookup.GetString(51762));
		}
		string name = ByteReaderExtensions.ReadString(reader, length);
		return new HostName(name);
	}

	private sealed class ServerNameBodyWriter
	{
		public Segment<HostName> names;
		public ushort listLength;
		public ushort extensionLength;

		public void WriteBody(BinaryBuffer writer)
		{
			writer.WriteUInt16BigEndian(this.extensionLength);
			writer.WriteUInt16BigEndian(this.listLength);
			// Each entry is written in the same type, length and text order that ReadName
			// consumes.
			foreach (HostName name in this.names)
			{
				writer.WriteByte((byte)HostNameType);
				writer.WriteUInt16BigEndian((ushort)name.Length);
				writer.WriteBytes(TextEncodings.AsciiEncoding.GetBytes((string)name));
			}
		}
	}
}
