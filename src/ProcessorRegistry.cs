/*
 * Builds the handshake step objects for each EntryKind and owns the services those steps share.
 * The constructor takes each service from the registry or falls back to a default, building
 * defaults so that later ones receive earlier ones. It then maps every kind to a factory that
 * creates a step from the previous step. CreateEntry makes the first step for a new sequence, and
 * AddEntry makes the step for a following kind. Dispose releases the services and empties the map,
 * after which both methods throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal class ProcessorRegistry : IEntryFactory, IDisposable
{
	internal ProcessorRegistry(ExtensionRegistry registry)
	{
		// Assignment order matters: recordProtector, namedGroups, hashResolver and cipherSuites
		// must be set before keyProvider's default uses them, and keyProvider must be set before
		// messageBuilder's default uses it.
		this.recordProtector = registry.RecordProtector.ValueOr(new RecordProtector());
		this.hashResolver = registry.HashResolver.ValueOr(new HashServiceFactory());
		this.namedGroups = registry.NamedGroupFactory.ValueOr(new NamedGroupFactory());
		this.cipherSuites = registry.CipherSuite.ValueOr(new AeadCipherSuiteProvider());
		this.keyProvider = registry.KeyProvider.ValueOr(new KeyDerivationEngine(recordProtector, namedGroups, hashResolver, cipherSuites));
		this.certificateSource = registry.CertificateSource.ValueOr(new PrivateKeyLoader());
		this.settings = registry.HandshakeSettings.ValueOr(new MacComputer(recordProtector, hashResolver));
		this.certificateIdentity = registry.CertificateIdentity.ValueOr(new CertificateVerifyHandler());
		this.serializer = registry.BufferConverter.ValueOr(CreateSerializer());
		this.messageBuilder = registry.TicketIssuer.ValueOr(new TicketIssuer(recordProtector, hashResolver, keyProvider));
		this.verifier = registry.KeyScheduler.ValueOr(new KeyScheduler(hashResolver, recordProtector));

		// Keys are the kind of step being created. Start's factory ignores previous because
		// CreateEntry passes null, and it builds a new RandomGenerator with a sequence of -1 on
		// every call. Every other factory hands previous to the new step.
		var factories = new Dictionary<EntryKind, Func<HandshakeMessage4, HandshakeMessage4>>
		{
			{EntryKind.Start, previous => new ServerCertificateStep(this, serializer, -1, new RandomGenerator(), certificateSource, messageBuilder, verifier)},
			{EntryKind.ClientHello, previous => new ServerHelloState(this, previous, serializer, certificateSource, hashResolver, keyProvider, verifier)},
			{EntryKind.ServerHello, previous => new EarlyDataValidationStep(this, previous, serializer)},
			{EntryKind.Certificate, previous => new KeyExchangeStep(this, serializer, previous)},
			{EntryKind.CertificateRequest, previous => new SignatureStep(this, previous, serializer, EntryKind.CertificateRequest)},
			{EntryKind.CertificateVerify, previous => new CertificateVerifyStep(this, previous, serializer, certificateIdentity)},
			{EntryKind.Finished, previous => new ServerFinishedHandler(this, previous, serializer, keyProvider, settings, certificateIdentity)},
			{EntryKind.Established, previous => new ClientCertificateHandler(this, previous, serializer, keyProvider, certificateIdentity, settings, messageBuilder, hashResolver)},
			{EntryKind.Aborted, previous => new ServerHelloHandler(this, previous, serializer)}
		};

		// The concurrent copy lets CreateProcessor look up factories from several threads; Dispose
		// clears it.
		this.processors = new ConcurrentDictionary<EntryKind, Func<HandshakeMessage4, HandshakeMessage4>>(factories);

		disposed = false;
	}

	public ProcessorRegistry() : this(ExtensionRegistry.Instance)
	{
	}

	public virtual IStreamEntry CreateEntry(int sequence, ILogSink logger)
	{
		// logger cannot be null
		if (logger == null) throw new ArgumentNullException(StringLookup.GetString(27385));

		ThrowIfDisposed();

		// create the first step of the handshake
		ServerCertificateStep step = CreateProcessor(null, EntryKind.Start) as ServerCertificateStep;
		// The Start factory used -1 as the sequence, so the real sequence and the logger are set
		// here before the step is returned.
		step.SetSequence(sequence);
		step.Logger = logger;
		return step;
	}

	public virtual IStreamEntry AddEntry(IStreamEntry entry, EntryKind kind)
	{
		// check disposal
		ThrowIfDisposed();

		// The kind selects the factory and entry becomes the new step's previous step; the direct
		// cast throws if entry is not a HandshakeMessage4.
		return CreateProcessor((HandshakeMessage4)entry, kind);
	}

	public void Dispose()
	{
		if (disposed)
			return;

		Dispose(true);
		disposed = true;
	}

	protected virtual void Dispose(bool disposing)
	{
		// only perform the code, if it is called from Dispose method (not from finalizer)
		if (disposing)
		{
			// These services are disposed whether they came from the registry or were defaults
			// created in the constructor.
			cipherSuites.Dispose();
			certificateIdentity.Dispose();
			namedGroups.Dispose();
			hashResolver.Dispose();
			keyProvider.Dispose();
			recordProtector.Dispose();
			certificateSource.Dispose();
			settings.Dispose();
			messageBuilder.Dispose();
			verifier.Dispose();
			// Clearing the map alone does not block CreateProcessor; the ThrowIfDisposed checks in
			// the public methods do.
			processors.Clear();
		}
	}

	protected virtual void ThrowIfDisposed()
	{
		if (disposed)
			ExceptionHelpers.ThrowDisposed(GetType());
	}

	private IStreamEntry CreateProcessor(HandshakeMessage4 previous, EntryKind kind)
	{
		Func<HandshakeMessage4, HandshakeMessage4> factory;
		processors.TryGetValue(kind, out factory);
		return factory(previous);
	}

	private static IBufferConverter CreateSerializer()
	{
		// Each record type gets its own converter. The MessageDispatcher wrapping this map is the
		// single serializer that every step factory receives.
		var converters = new Dictionary<RecordType, IBufferConverter>
		{
			{RecordType.Certificate, new CertificateSerializer()},
			{RecordType.CertificateRequest, new KeyExchangeSerializer()},
			{RecordType.CertificateVerify, new SimpleMessageSerializer()},
			{RecordType.ClientHello, new ExtensionsSerializer()},
			{RecordType.ServerHello, new ServerHelloWriter()},
			{RecordType.EncryptedExtensions, new ExtensionListSerializer()},
			{RecordType.EndOfEarlyData, new FinishedSerializer()},
			{RecordType.Finished, new RawMessageWriter()},
			{RecordType.KeyUpdate, new SingleValueWriter()},
			{RecordType.NewSessionTicket, new NewSessionTicketWriter()}
		};

		return new MessageDispatcher(new ConcurrentDictionary<RecordType, IBufferConverter>(converters));
	}

	#region fields

	private readonly CipherSuiteBase cipherSuites;
	private readonly CertificateIdentity certificateIdentity;
	private readonly ConcurrentDictionary<EntryKind, Func<HandshakeMessage4, HandshakeMessage4>> processors;
	private readonly NamedGroupFactory namedGroups;
	private readonly IBufferConverter serializer;
	private readonly HashResolver hashResolver;
	private readonly KeyProvider3 keyProvider;
	private readonly IRecordProtector recordProtector;
	private readonly CertificateSource certificateSource;
	private readonly HandshakeSettings settings;
	private readonly MessageBuilder messageBuilder;
	private readonly CertificateVerifier verifier;
	private bool disposed;

	#endregion
}
