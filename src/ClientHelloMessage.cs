/*
 * Holds the fields of a ClientHello handshake message, checks them on construction, and returns
 * them through properties that each call CheckDisposed first. Extension queries go to a lookup
 * built from the extension segment, and AddExtension rebuilds that lookup after it replaces the
 * final extension. The pre-shared-key option controls the Binders setter and AddExtension.
 * AddExtension clears the option and sets IsModified, so a second call throws. WithBinders hashes
 * the body into a message-hash record, which BodyView then returns instead of the base body.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// TLS ClientHello message class with TLS 1.3 extensions.
/// </summary>
internal class ClientHelloMessage : HandshakeMessage2, IExtensionCollection
{
	/// <summary> Message type name </summary>
	public const string MessageName = "ClientHello";
	private const string TruncatedMessageMessage = "ClientHello is not truncated message.";

	[FieldOnly]
	private Segment<TlsExtension> messageExtensions;

	[FieldOnly]
	private Segment<byte> legacyCompressionMethods;

	[FieldOnly]
	private Segment<byte> legacySessionIdEcho;

	[FieldOnly]
	private NamedGroup legacyVersion;

	[FieldOnly]
	private Segment<byte> random;

	[FieldOnly]
	private Segment<UInt16> cipherSuites;

	/// <summary>
	/// Stays empty until WithBinders stores the hashed record; a non-empty value replaces the base
	/// body in BodyView.
	/// </summary>
	private Segment<byte> messageTruncatedBase;
	private Segment<byte> pskBinders;
	/// <summary>
	/// Some until AddExtension consumes it; HasPreSharedKey and the Binders setter depend on it.
	/// </summary>
	private Option<PreSharedKeyExtension> preSharedKey;
	private bool preSharedKeyBinderLabelSet;
	/// <summary>
	/// Built from messageExtensions, so it must be rebuilt whenever that segment changes, or the
	/// extension queries and ComputeBodyLength would see the old extensions.
	/// </summary>
	private IExtensionCollection extensionLookup;

	/// <summary>
	/// Initializes a new instance of <see cref="ClientHelloMessage"/> class.
	/// </summary>
	/// <param name="header"> handshake header. </param>
	/// <param name="legacyVersion"> legacy protocol version. </param>
	/// <param name="random"> client random. </param>
	/// <param name="legacySessionIdEcho"> legacy session id. </param>
	/// <param name="cipherSuites"> cipher suites. </param>
	/// <param name="legacyCompressionMethods"> compression methods. </param>
	/// <param name="extensions"> TLS extensions. </param>
	public ClientHelloMessage(MessageHeader header, NamedGroup legacyVersion, Segment<byte> random,
		Segment<byte> legacySessionIdEcho, Segment<UInt16> cipherSuites,
		Segment<byte> legacyCompressionMethods, Segment<TlsExtension> extensions)
		: this(header, legacyVersion, random, legacySessionIdEcho, cipherSuites, legacyCompressionMethods, extensions,
			Option<PreSharedKeyExtension>.Empty)
	{
	}

	public ClientHelloMessage(MessageHeader header, NamedGroup legacyVersion, Segment<byte> random,
		Segment<byte> legacySessionIdEcho, Segment<UInt16> cipherSuites,
		Segment<byte> legacyCompressionMethods, Segment<TlsExtension> extensions, Option<PreSharedKeyExtension> preSharedKey)
		: base(header)
	{
		// The header-less constructors pass null, so the message-type check only applies when a
		// parsed header is supplied.
		if (header != null)
		{
			if (header.MessageType != RecordType.ClientHello)
				throw new ArgumentException(StringLookup.GetString(54819));
		}

		if (random.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(55010));

		if (cipherSuites.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(54939));

		// Non-empty extensions are also what lets AddExtension write to the last slot without an
		// index check.
		if (extensions.IsEmpty)
			throw new ArgumentException(StringLookup.GetString(54927));

		// Any legacy version other than the Tls12 value is rejected.
		if (legacyVersion != NamedGroup.Tls12)
			throw new ArgumentException(StringLookup.GetString(54916));

		this.random = random;
		this.legacyVersion = legacyVersion;
		this.legacySessionIdEcho = legacySessionIdEcho;
		this.cipherSuites = cipherSuites;
		this.legacyCompressionMethods = legacyCompressionMethods;
		this.messageExtensions = extensions;
		this.preSharedKey = preSharedKey ?? Option<PreSharedKeyExtension>.Empty;
		this.messageTruncatedBase = Segment<byte>.Empty;
		this.pskBinders = Segment<byte>.Empty;
		this.preSharedKeyBinderLabelSet = false;
		// Created last, after messageExtensions is assigned, so the lookup sees the stored
		// segment.
		this.extensionLookup = ExtensionCollection.Create(messageExtensions);
	}

	public ClientHelloMessage(NamedGroup legacyVersion, Segment<byte> random,
		Segment<byte> legacySessionIdEcho, Segment<UInt16> cipherSuites,
		Segment<byte> legacyCompressionMethods, Segment<TlsExtension> extensions)
		: this(null, legacyVersion, random, legacySessionIdEcho, cipherSuites, legacyCompressionMethods, extensions,
			Option<PreSharedKeyExtension>.Empty)
	{
	}

	public ClientHelloMessage(NamedGroup legacyVersion, Segment<byte> random,
		Segment<byte> legacySessionIdEcho, Segment<UInt16> cipherSuites,
		Segment<byte> legacyCompressionMethods, Segment<TlsExtension> extensions, Option<PreSharedKeyExtension> preSharedKey)
		: this(null, legacyVersion, random, legacySessionIdEcho, cipherSuites, legacyCompressionMethods, extensions, preSharedKey)
	{
	}

	/// <summary>
	/// Gets legacy protocol version.
	/// </summary>
	/// <returns>Legacy protocol version.</returns>
	public NamedGroup LegacyVersion
	{
		get
		{
			CheckDisposed();
			return legacyVersion;
		}
	}

	/// <summary>
	/// Gets hello random bytes from client.
	/// </summary>
	/// <returns>Hello random bytes from client.</returns>
	public Segment<byte> Random
	{
		get
		{
			CheckDisposed();
			return random;
		}
	}

	/// <summary>
	/// Gets legacy session id.
	/// </summary>
	/// <returns>Legacy session id.</returns>
	public Segment<byte> SessionId
	{
		get
		{
			CheckDisposed();
			return legacySessionIdEcho;
		}
	}

	/// <summary>
	/// Gets cipher suites.
	/// </summary>
	/// <returns>Cipher suites.</returns>
	public Segment<UInt16> CipherSuites
	{
		get
		{
			CheckDisposed();
			return cipherSuites;
		}
	}

	/// <summary>
	/// Gets compression methods.
	/// </summary>
	/// <returns>Compression methods.</returns>
	public Segment<byte> CompressionMethods
	{
		get
		{
			CheckDisposed();
			return legacyCompressionMethods;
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
		return extensionLookup.GetExtensions(expectedType);
	}

	public int GetExtensionsLength()
	{
		CheckDisposed();
		return extensionLookup.GetExtensionsLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		CheckDisposed();
		return this.extensionLookup.HasExtension(type);
	}

	/// <summary>
	/// Gets bytes used for message logging.
	/// </summary>
	/// <returns>Array of bytes used for message logging.</returns>
	public override Segment<byte> BodyView
	{
		get
		{
			CheckDisposed();

			// After WithBinders has run, the hashed record is used in place of the full body.
			if (!this.messageTruncatedBase.IsEmpty)
				return this.messageTruncatedBase;

			return base.BodyView;
		}
	}

	/// <summary>
	/// Gets or sets binders.
	/// </summary>
	/// <returns>Binders.</returns>
	public Segment<byte> Binders
	{
		get
		{
			CheckDisposed();
			return pskBinders;
		}
		set
		{
			CheckDisposed();

			// Binders can only be set while the pre-shared-key option is present; once
			// AddExtension clears it, this throws.
			if (!HasPreSharedKey)
				throw new InvalidOperationException(StringLookup.GetString(54966));

			this.pskBinders = value;
		}
	}

	public bool HasPreSharedKey
	{
		get
		{
			CheckDisposed();
			return this.preSharedKey.IsSome;
		}
	}

	public Option<PreSharedKeyExtension> PreSharedKey
	{
		get
		{
			CheckDisposed();
			return this.preSharedKey;
		}
	}

	public bool IsModified
	{
		get
		{
			CheckDisposed();
			return this.preSharedKeyBinderLabelSet;
		}
	}

	public virtual ClientHelloMessage WithBinders(HashComputer2 hasher)
	{
		CheckDisposed();

		if (hasher == null)
			throw new ArgumentNullException(StringLookup.GetString(58107));

		BinaryBuffer writer = new BinaryBuffer();
		writer.WriteByte((byte)RecordType.MessageHash);
		// The record length is the digest size of the hasher's algorithm. For example, a 32-byte
		// digest gives a 36-byte record: one type byte, three length bytes and 32 digest bytes.
		int hashLength = HashComputer2.GetDigestSize(hasher.Algorithm).Value;
		ByteWriterExtensions.WriteUInt24(writer, (UInt24)hashLength);
		// Hashes Body from the base class rather than BodyView, so a second call still hashes the
		// full body and not the earlier record.
		byte[] hash = hasher.ComputeHash(Body.ToArray());
		ByteWriterExtensions.WriteBuffer(writer, (Segment<byte>)hash);
		this.messageTruncatedBase = (Segment<byte>)writer.ToArray();
		return this;
	}

	public virtual ClientHelloMessage AddExtension(PreSharedKeyExtension extension)
	{
		CheckDisposed();

		if (!HasPreSharedKey)
			throw new InvalidOperationException(StringLookup.GetString(54966));

		// An extension that is already appended is rejected before any state changes.
		if (extension.IsAppended)
			throw new ArgumentException(StringLookup.GetString(55120));

		// Overwrites the final extension slot in place rather than appending. The lookup is
		// rebuilt on the next line so that lengths and queries include the new extension.
		this.messageExtensions[this.messageExtensions.Count - 1] = extension;
		this.extensionLookup = ExtensionCollection.Create(this.messageExtensions);
		// Clearing the option and setting the flag together makes IsModified true and turns any
		// later AddExtension or Binders set into an exception.
		this.preSharedKey = Option<PreSharedKeyExtension>.Empty;
		this.preSharedKeyBinderLabelSet = true;

		return this;
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(1964);
	}

	public override string ToString()
	{
		CheckDisposed();
		return ExtensionWriters.WriteClientHelloExtensions(this, new IndentedTextWriter()).ToString();
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override Int32 ComputeBodyLength()
	{
		// For example, with an empty session id, two cipher suites, one compression method and an
		// extension length E, the total is 35+0+2+4+1+1+2+E = 45+E.
		return 35 +
			SessionId.Count +
			sizeof(UInt16) + CipherSuites.Count * sizeof(UInt16) +
			sizeof(Byte) + CompressionMethods.Count +
			sizeof(UInt16) +
			this.GetExtensionsLength();
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.ClientHello;
	}
}
