using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#pragma warning disable 1591

/// <summary>
/// Structure for extension.
/// </summary>
/// <remarks>
/// From RFC 8446:
/// 4.2. Extensions
/// 
/// Extensions allow for extensibility of the protocol.  Implementations
/// negotiate extension use by including extensions in their
/// ClientHello and ServerHello messages.  Some extensions are
/// appropriate for inclusion in other messages.  Each extension may
/// be appropriate for inclusion in one or more handshake message
/// types, and implementations MUST NOT send extension responses if
/// the remote endpoint did not send the corresponding extension
/// requests, with the exception of the "cookie" extension in the
/// HelloRetryRequest.  Upon receiving such an extension, an endpoint
/// MUST abort the handshake with an "unsupported_extension" alert.
/// 
/// The same extension type MUST NOT appear in both the ClientHello and
/// ServerHello.  There MUST NOT be more than one extension of the same
/// type in a given extension block.
/// 
/// The list of extension types is maintained by IANA as described in 
/// Section 11.
/// 
/// Most handshake messages contain an extension field (i.e.,
/// Extension.extensions), which is an array of Extension.  This is the
/// list of extensions.
/// 
/// Any given extension MUST NOT appear more than once in a single
/// extension block.  Clients MUST check ClientHello extensions for
/// correctness, and fail the handshake if any are invalid.  
/// </remarks>
internal abstract class TlsExtension : IEquatable<TlsExtension>
{
	private const string CouldNotReturnTExtension = "Could not return TExtension.";

	[FieldOnly]
	private readonly ushort _bytesTotal;

	[FieldOnly]
	private Segment<byte> _extensionData;

	[FieldOnly]
	private readonly ExtensionType _extensionType;

	[FieldOnly]
	private readonly RecordType _source;

	private Action<BinaryBuffer> _writerAction;

	/// <summary>
	/// Raw-bytes form: the data is kept as is and Writer copies it out; the stored total counts a
	/// two-byte prefix, whereas the writer-based form counts four.
	/// </summary>
	protected TlsExtension(ExtensionType extensionType, Segment<byte> extensionData, RecordType source)
	{
		Writer = w => ByteWriterExtensions.WriteBuffer(w, extensionData);

		_extensionType = extensionType;
		_extensionData = extensionData;
		_source = source;
		_bytesTotal = (ushort)(2 + extensionData.Count);
	}

	/// <summary>
	/// Chains to the three-argument constructor, which sets _source to its default first; this body
	/// then overwrites it.
	/// </summary>
	protected TlsExtension(ExtensionType extensionType, Action<BinaryBuffer> writerAction, RecordType source, ushort extensionDataLength) : this(extensionType, writerAction, extensionDataLength)
	{
		_source = source;
	}

	protected TlsExtension(ExtensionType extensionType, Action<BinaryBuffer> writerAction, ushort extensionDataLength)
	{
		if (writerAction == null)
		{
			throw new ArgumentNullException(nameof(writerAction));
		}
		
		_extensionType = extensionType;
		Writer = writerAction;
		// The four extra bytes are the two-byte type and the two-byte length written by the writer
		// action, so a cookie writer of 12 bytes gives 16.
		_bytesTotal = (ushort) (4 + extensionDataLength);
		_source = default(RecordType);
	}

	/// <summary>
	/// Extension type which identifies the particular extension type.
	/// </summary>
	public ExtensionType ExtensionType => _extensionType;

	/// <summary>
	/// Whether the extension is known, so it should be parsed and properly implemented.
	/// </summary>
	public bool IsSupported => TlsValues.IsHandshakeExtension(_extensionType);

	/// <summary>
	/// Extension data which contains opaque data that is specific for the extension type.
	/// </summary>
	public Segment<byte> Data
	{
		// Writer-built extensions have no stored data, so every read runs the writer again into a
		// new buffer; nothing is cached here.
		get
		{
			if (_extensionData.IsNull)
			{
				var buffer = new BinaryBuffer();
				Writer(buffer);
				return (Segment<byte>) buffer.ToArray();
			}

			return _extensionData;
		}
	}

	public Action<BinaryBuffer> Writer
	{
		get { return _writerAction; }
		private set { _writerAction = value; }
	}

	public ushort GetLength()
	{
		return _bytesTotal;
	}

	/// <summary>
	/// Value that identifies from which part of TLS protocol is the extension designated.
	/// </summary>
	public RecordType Flags => _source;

	public void WriteTo(BinaryBuffer writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(nameof(writer));
		}

		// The type must come first; Writer supplies the length and body that follow it.
		WriteType(writer);
		Writer(writer);
	}

	public void WriteType(BinaryBuffer writer)
	{
		writer.WriteUInt16BigEndian((ushort)_extensionType);
	}

	/// <summary>
	/// Serializes a writer-built extension once and rebuilds it through Create so the result
	/// carries stored bytes and the parser for its type.
	/// </summary>
	public TlsExtension Materialize()
	{
		if (_extensionData.IsNull)
		{
			var writer = new BinaryBuffer();
			var writerAction = Writer;
			var buffer = writer;
			writerAction(buffer);

			var data = (Segment<byte>) writer.ToArray();
			var extension = Create(_extensionType, data, _source);
			// Create already stores the data; assigning again keeps the field set on the returned
			// instance.
			extension._extensionData = data;
			return extension;
		}

		return this;
	}

	/// <summary>
	/// Writer-built extensions have default data, so two of the same type compare equal here
	/// whatever they would write; materialize first to compare content.
	/// </summary>
	public bool Equals(TlsExtension other)
	{
		return ExtensionType == other.ExtensionType && _extensionData.Equals(other._extensionData);
	}

	/// <summary>
	/// Throws unless this instance was built as TypedExtension of exactly T.
	/// </summary>
	public T GetValue<T>() where T : struct
	{
		if (!(this is TypedExtension<T> extension))
		{
			throw new InvalidOperationException(CouldNotReturnTExtension);
		}

		return extension.ParseValue();
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}
		return obj is TlsExtension && Equals((TlsExtension) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = _extensionData.GetHashCode();
			hashCode = (hashCode * 397) ^ (ushort) ExtensionType;
			return hashCode;
		}
	}

	public override string ToString()
	{
		return StringUtilities.Format("Type={0}, Length={1}", new object[] { TlsValues.GetExtensionName(ExtensionType), Data.Count });
	}

	/// <summary>
	/// Creates extension parser based on the extension type.
	/// </summary>
	/// <param name="extensionType">Extension type to parse.</param>
	/// <param name="extensionData">Data of the extension.</param>
	/// <param name="source">Source of the extension.</param>
	/// <returns>Parsed extension.</returns>
	public static TlsExtension Create(ExtensionType extensionType, Segment<byte> extensionData, RecordType source)
	{
		switch (extensionType)
		{
			case ExtensionType.ApplicationLayerProtocolNegotiation:
				return new TypedExtension<AlpnExtension>(extensionType, extensionData, source, AlpnExtension.Parser);
			case ExtensionType.CertificateAuthorities:
				return new TypedExtension<CertificateAuthoritiesExtension>(extensionType, extensionData, source, CertificateAuthoritiesExtension.Parser);
			case ExtensionType.Cookie:
				return new TypedExtension<CookieExtension>(extensionType, extensionData, source, CookieExtension.ExtensionParser);
			case ExtensionType.EarlyData:
				return new TypedExtension<EarlyDataExtension>(extensionType, extensionData, source, EarlyDataExtension.ExtensionParser);
			case ExtensionType.KeyShare:
				// The key_share layout depends on the sender; client data always uses the list
				// form.
				if (source == RecordType.ClientHello)
				{
					return new TypedExtension<KeyShareExtension>(extensionType, extensionData, source, KeyShareExtension.ExtensionParser);
				}

				// Server data of four bytes or fewer is taken as the short retry form, anything
				// longer as the full server form.
				if (extensionData.Count <= 4)
				{
					return new TypedExtension<KeyShareHelloRetryRequestExtension>(extensionType, extensionData, source, KeyShareHelloRetryRequestExtension.Parser);
				}

				return new TypedExtension<KeyShareServerHelloExtension>(extensionType, extensionData, source, KeyShareServerHelloExtension.Parser);
			case ExtensionType.SupportedGroups:
				return new TypedExtension<SupportedGroupsExtension>(extensionType, extensionData, source, SupportedGroupsExtension.Parser);
			case ExtensionType.SupportedVersions:
				return new TypedExtension<SupportedVersionsExtension>(extensionType, extensionData, source, SupportedVersionsExtension.Parser);
			case ExtensionType.PostHandshakeAuth:
				return new TypedExtension<PostHandshakeAuthExtension>(extensionType, extensionData, source, PostHandshakeAuthExtension.Parser);
			case ExtensionType.PreSharedKey:
				return new TypedExtension<PreSharedKeyExtension>(extensionType, extensionData, source, PreSharedKeyExtension.Parser);
			case ExtensionType.PskKeyExchangeModes:
				return new TypedExtension<PskKeyExchangeModesExtension>(extensionType, extensionData, source, PskKeyExchangeModesExtension.Parser);
			case ExtensionType.SignatureAlgorithms:
				return new TypedExtension<SignatureSchemeListExtension>(extensionType, extensionData, source, SignatureSchemeListExtension.Parser);
			case ExtensionType.ServerName:
				return new TypedExtension<ServerNameExtension>(extensionType, extensionData, source, ServerNameExtension.Parser);
		}

		// Unlisted types still get a typed wrapper so GetValue works for every created extension.
		return new TypedExtension<UnknownExtensionType>(extensionType, extensionData, source, UnknownExtensionType.Parser);
	}
}
internal class TypedExtension<T0> : TlsExtension where T0 : struct
{
	private readonly Func<TlsExtension, T0> _preload;

	public TypedExtension(ExtensionType extensionType, Segment<byte> extensionData, RecordType source, Func<TlsExtension, T0> preload) : base(extensionType, extensionData, source)
	{
		if (preload == null)
		{
			throw new ArgumentNullException(nameof(preload));
		}

		// Parsing is deferred until ParseValue and memoized per instance, so malformed data throws
		// on first use rather than in Create.
		_preload = DelegateExtensions.MemoizeConcurrent(preload);
	}

	public TypedExtension(ExtensionType extensionType, T0 parameters, Action<BinaryBuffer> writerAction, RecordType source, ushort extensionDataLength) : base(extensionType, writerAction, source, extensionDataLength)
	{
		// Built values return the given parameters directly and never parse the written bytes.
		_preload = extension => parameters;
	}

	public TypedExtension(ExtensionType extensionType, T0 parameters, Action<BinaryBuffer> writerAction, ushort extensionDataLength) : base(extensionType, writerAction, extensionDataLength)
	{
		_preload = extension => parameters;
	}

	public T0 ParseValue()
	{
		return _preload(this);
	}
}
