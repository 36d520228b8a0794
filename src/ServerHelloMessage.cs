using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// TLS ServerHello message class with TLS 1.3 extensions.
/// </summary>
internal class ServerHelloMessage : HandshakeMessage2, IExtensionCollection
{
	/// <summary> Server hello message type name </summary>
	public const string MessageName = "ServerHello";
	/// <summary> Hello retry request message type name </summary>
	public const string RetryRequestName = "HelloRetryRequest";

	private readonly bool containsHelloRetryRequestRandomValue;

	[FieldOnly]
	private Segment<byte> legacySessionIdEcho;

	private readonly NamedGroup legacyVersion;

	[FieldOnly]
	private Segment<byte> serverRandom;

	private readonly UInt16 cipherSuite;

	private readonly byte legacyCompressionMethod;

	[FieldOnly]
	private Segment<TlsExtension> messageExtensions;

	private readonly bool isServerHelloRetryRequest;
	private readonly bool containsPreSharedKey;

	private IExtensionCollection loggerContext;

	/// <summary>
	/// Initializes a new instance of <see cref="ServerHelloMessage"/> class.
	/// </summary>
	/// <param name="header"> handshake header. </param>
	/// <param name="legacyVersion"> version. </param>
	/// <param name="serverRandom"> server random. </param>
	/// <param name="legacySessionIdEcho"> session id. </param>
	/// <param name="legacyCompressionMethod"> compression method. </param>
	/// <param name="cipherSuite"> cipher suite. </param>
	/// <param name="extensions"> TLS extensions. </param>
	public ServerHelloMessage(MessageHeader header, NamedGroup legacyVersion,
		Segment<byte> serverRandom, Segment<byte> legacySessionIdEcho,
		byte legacyCompressionMethod, UInt16 cipherSuite, Segment<TlsExtension> extensions)
		: base(header)
	{
		// The header is null for a message built locally; otherwise it must carry the ServerHello
		// type.
		if (header != null)
		{
			if (header.MessageType != RecordType.ServerHello)
				throw new ArgumentException(StringLookup.GetString(54819));
		}
		// The random must be non-empty, because the retry and marker checks below read it.
		if (serverRandom.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(55010));

		this.legacyVersion = legacyVersion;
		this.serverRandom = serverRandom;
		this.legacySessionIdEcho = legacySessionIdEcho;
		this.legacyCompressionMethod = legacyCompressionMethod;
		this.cipherSuite = cipherSuite;
		this.messageExtensions = extensions;
		this.loggerContext = ExtensionCollection.Create(extensions);
		// This is a retry request only when the whole random equals the constant exactly.
		this.isServerHelloRetryRequest = ByteArrayUtilities.ArrayEquals(Random.ToArray(), Tls13Constants.HelloRetryRequestRandom);
		// The marker checks run once here. The random is not reassigned later, so the cached
		// result stays valid.
		this.containsHelloRetryRequestRandomValue = MatchesRetryRandom() || MatchesDowngradeRandom();
		// The pre-shared-key presence is cached from the lookup built just above, so this line
		// must stay after the lookup is created.
		this.containsPreSharedKey = loggerContext.HasExtension(ExtensionType.PreSharedKey);
	}

	/// <inheritdoc cref="ServerHelloMessage(MessageHeader,NamedGroup,Segment{byte},Segment{byte},byte,UInt16,Segment{TlsExtension})"/>
	public ServerHelloMessage(NamedGroup legacyVersion, Segment<byte> serverRandom,
		Segment<byte> legacySessionIdEcho, UInt16 cipherSuite,
		byte legacyCompressionMethod, Segment<TlsExtension> extensions)
		: this(null, legacyVersion, serverRandom, legacySessionIdEcho,
			legacyCompressionMethod, cipherSuite, extensions)
	{
	}

	/// <summary>
	/// Gets server version.
	/// </summary>
	/// <returns>Server version.</returns>
	public NamedGroup LegacyVersion
	{
		get
		{
			CheckDisposed();
			return legacyVersion;
		}
	}

	/// <summary>
	/// Gets server random.
	/// </summary>
	/// <returns>Server random.</returns>
	public Segment<byte> Random
	{
		get
		{
			CheckDisposed();
			return serverRandom;
		}
	}

	/// <summary>
	/// Gets legacy session id echo.
	/// </summary>
	/// <returns>Legacy session id echo.</returns>
	public Segment<byte> SessionId
	{
		get
		{
			CheckDisposed();
			return legacySessionIdEcho;
		}
	}

	/// <summary>
	/// Gets server selected cipher suite.
	/// </summary>
	/// <returns>Server selected cipher suite.</returns>
	public UInt16 CipherSuite
	{
		get
		{
			CheckDisposed();
			return cipherSuite;
		}
	}

	/// <summary>
	/// Gets server selected compression method.
	/// </summary>
	/// <returns>Server selected compression method.</returns>
	public byte CompressionMethod
	{
		get
		{
			CheckDisposed();
			return legacyCompressionMethod;
		}
	}

	/// <summary>
	/// Gets extensions.
	/// </summary>
	/// <returns>Extensions.</returns>
	public Segment<TlsExtension> Extensions
	{
		get
		{
			CheckDisposed();
			return messageExtensions;
		}
	}

	public IEnumerable<TlsExtension> GetExtensions(ExtensionType expectedType)
	{
		CheckDisposed();
		return loggerContext.GetExtensions(expectedType);
	}

	public int GetExtensionsLength()
	{
		CheckDisposed();
		return this.loggerContext.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		CheckDisposed();
		return this.loggerContext.HasExtension(type);
	}

	public virtual bool IsRetryRequest
	{
		get
		{
			CheckDisposed();
			return this.isServerHelloRetryRequest;
		}
	}

	public bool HasPreSharedKey
	{
		get
		{
			CheckDisposed();
			return this.containsPreSharedKey;
		}
	}

	public virtual bool HasRetryRandom()
	{
		CheckDisposed();
		return this.containsHelloRetryRequestRandomValue;
	}

	public bool MatchesRetryRandom()
	{
		CheckDisposed();
		return RandomEndsWith((Segment<byte>)Tls13Constants.DowngradeMarkerTls12);
	}

	public bool MatchesDowngradeRandom()
	{
		CheckDisposed();
		return RandomEndsWith((Segment<byte>)Tls13Constants.DowngradeMarkerTls11);
	}

	public bool NeedsSupportedVersions()
	{
		CheckDisposed();

		// A retry request or a random carrying a marker never needs supported_versions. Only for
		// other messages does its absence matter.
		if (this.IsRetryRequest || this.HasRetryRandom())
			return false;

		return !this.HasExtension(ExtensionType.SupportedVersions);
	}

	public override string GetDescription()
	{
		CheckDisposed();

		// The description differs for a retry request, which shares this message type.
		if (!this.IsRetryRequest)
			return StringLookup.GetString(64);
		else
			return StringLookup.GetString(54609);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteServerHelloExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override Int32 ComputeBodyLength()
	{
		// The body has 2 version bytes, the random, a 1-byte session-id length, the session id, 2
		// suite bytes, 1 compression byte and a 2-byte extension prefix.
		return sizeof(UInt16) +
			Random.Count +
			sizeof(Byte) +
			SessionId.Count +
			sizeof(UInt16) +
			1 +
			sizeof(UInt16) +
			this.GetExtensionsLength();
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.ServerHello;
	}

	/// <summary>
	/// Compares the tail of the random with the marker in constant time. For a 32-byte random and
	/// an 8-byte marker, the offset is 32 - 8 = 24.
	/// </summary>
	private bool RandomEndsWith(Segment<byte> marker)
	{
		int markerLength = marker.Count;
		int offset = Random.Count - markerLength;
		return ByteArrayUtilities.RangeEqualsConstantTime(Random.ToArray(), offset, marker.ToArray(), 0, markerLength);
	}
}
