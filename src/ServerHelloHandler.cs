using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Adds no behaviour beyond the base class; it only registers under the given parent with
/// EntryKind.Aborted.
/// </summary>
internal class ServerHelloHandler : HandshakeMessage4 {


	public ServerHelloHandler(IEntryFactory entryFactory, HandshakeMessage4 parent, IBufferConverter converter)
		: base(entryFactory, converter, parent, EntryKind.Aborted) {
	}
}

/// <summary>
/// Client-side step that builds the ClientHello and records it in the handshake context. It starts
/// with EntryState.Client, EntryKind.Start and no HandshakeWriter, and holds four collaborators:
/// one for random bytes, one for loading key-share private keys, and two used to sign
/// pre-shared-key binders.
/// </summary>
internal class ServerCertificateStep : HandshakeMessage4 {


	private readonly CertificateVerifier certificateVerifier;


	private readonly CertificateSource certificateSource;


	private readonly KeyProvider2 keyProvider;


	private readonly MessageBuilder messageBuilder;


	public ServerCertificateStep(IEntryFactory entryFactory, IBufferConverter converter, int sequenceNumber, KeyProvider2 keyProvider, CertificateSource certificateSource, MessageBuilder messageBuilder, CertificateVerifier certificateVerifier)
		: base(entryFactory, converter, EntryState.Client, EntryKind.Start, sequenceNumber, Option<HandshakeWriter>.Empty) {
		// Every collaborator is required, and each null argument throws ArgumentNullException
		// before any field is assigned, so a constructed step never holds a null dependency.
		if (keyProvider == null) {
			throw new ArgumentNullException(StringLookup.GetString(65458));
		}


		if (certificateSource == null) {
			throw new ArgumentNullException(StringLookup.GetString(63581));
		}


		if (messageBuilder == null) {
			throw new ArgumentNullException(StringLookup.GetString(63564));
		}


		if (certificateVerifier == null) {
			throw new ArgumentNullException(StringLookup.GetString(63611));
		}


		this.keyProvider = keyProvider;
		this.certificateSource = certificateSource;
		this.messageBuilder = messageBuilder;
		this.certificateVerifier = certificateVerifier;
	}


	/// <summary>
	/// Replaces the sequence number given to the constructor; it can be called after construction.
	/// </summary>
	public void SetSequence(int sequenceNumber) {
		SequenceNumber = sequenceNumber;
	}


	/// <summary>
	/// Each Bind2 runs its next step only when the previous result succeeded, so the first error
	/// short-circuits the rest. The nested PairOne values carry earlier results forward: the stored
	/// records are received first, then the hello is built, encoded and itself received.
	/// </summary>
	protected override Tls13Result<HandshakeContext> BuildResult(RecordStore records) {
		var created = MonadExtensions.Bind2(ReceiveMessage(records), received => CreateClientHello(records), (received, clientHello) => new PairOne<UnitValue, ClientHelloMessage>(received, clientHello));
		// The encoded HandshakeMessage2 is kept in the pair, but only the ClientHello and the new
		// entry reach the returned context.
		var encoded = MonadExtensions.Bind2(created, pair => EncodeMessage(pair.RightValue), (pair, message) => new PairOne<PairOne<UnitValue, ClientHelloMessage>, HandshakeMessage2>(pair, message));
		var sent = MonadExtensions.Bind2(encoded, pair => ReceiveMessage(pair.LeftValue.RightValue), (pair, received) => new PairOne<PairOne<PairOne<UnitValue, ClientHelloMessage>, HandshakeMessage2>, UnitValue>(pair, received));
		// AddEntry runs inside Select, so the ClientHello entry is added only when every earlier
		// step succeeded.
		var added = MonadExtensions.Select(sent, pair => new PairOne<PairOne<PairOne<PairOne<UnitValue, ClientHelloMessage>, HandshakeMessage2>, UnitValue>, IStreamEntry>(pair, Context.AddEntry(this, EntryKind.ClientHello)));
		// pair.LeftValue.LeftValue.RightValue walks back through the nesting to the
		// ClientHelloMessage built in CreateClientHello.
		return MonadExtensions.Select(added, pair => new HandshakeContext(pair.RightValue, pair.LeftValue.LeftValue.RightValue));
	}


	private Tls13Result<ClientHelloMessage> CreateClientHello(RecordStore records) {
		var state = records.Context;
		// Both the random and the session id are 32 bytes taken from the key provider.
		var random = keyProvider.GenerateRandomBytes(32);
		var sessionId = keyProvider.GenerateRandomBytes(32);
		Segment<KeyShareEntry> keyShares = Segment<KeyShareEntry>.Empty;
		// Key shares are produced only when AllowResumption is set; otherwise the
		// KeyShareExtension is built from an empty segment.
		if (state.AllowResumption) {
			// A private key is loaded for each group that WhereSupported keeps from
			// state.SupportedGroups. Peek is given records.Add, so the loaded keys are also handed
			// to the record store.
			var keys = SequenceExtensions.Peek(KeyExchangeGroups.WhereSupported((IEnumerable<ExtensionType2>)state.SupportedGroups).Select(group => new KeyContext(certificateSource.LoadPrivateKey(group), group)), records.Add);
			// ToArray enumerates the lazy sequence once, so each group's key is loaded a single
			// time. Each share pairs the group with the key bytes of its handle.
			keyShares = (Segment<KeyShareEntry>)keys.Select(key => new KeyShareEntry(key.Context, key.Handle.KeyBytes)).ToArray();
		}


		var extensions = new List<TlsExtension>();
		extensions.Add(new PskKeyExchangeModesExtension(state.PskBinders));
		extensions.Add(new SupportedVersionsExtension(GetSupportedVersions(state), RecordType.ClientHello));
		extensions.Add(new SupportedGroupsExtension(state.SupportedGroups));
		extensions.Add(new SignatureSchemeListExtension(state.SignatureSchemes));
		extensions.Add(new KeyShareExtension(keyShares));
		// The server name is added only when early data is not being sent and the session host
		// name is set.
		if (!state.SendEarlyData) {
			if (state.Session.IsSet) {
				extensions.Add(new ServerNameExtension(state.Session));
			}


		}


		// When RequireCookie is set, an EarlyDataExtension with a null size value is added.
		if (state.RequireCookie) {
			extensions.Add(new EarlyDataExtension((uint?)null));
		}


		if (state.UseLegacyMode) {
			extensions.Add(new PostHandshakeAuthExtension());
		}


		// When PostHandshakeHandlers holds settings, AddProtocols appends to the same extension
		// list; the empty branch adds nothing.
		state.PostHandshakeHandlers.Switch(settings => ClientHelloExtensions.AddProtocols(settings, extensions), () => {
		}
		);
		// Only tickets that report IsValid are offered. The query is lazy, so it is evaluated
		// again by Any, by ToArray and inside AttachBinders.
		var tickets = ((IEnumerable<SessionTicket>)state.PskIdentities).Where(ticket => ticket.IsValid);
		Option<PreSharedKeyExtension> preSharedKey = Option<PreSharedKeyExtension>.Empty;
		// The pre-shared-key request is appended after all other extensions in the list, matching
		// the TLS 1.3 rule that pre_shared_key comes last.
		if (tickets.Any()) {
			// The same request object is both added as an extension and kept as the option that
			// AttachBinders later reads its identities from.
			var request = SignatureRequestFactory.CreateRequestFromItems(tickets.ToArray());
			extensions.Add(request);
			preSharedKey = (Option<PreSharedKeyExtension>)request;
		}


		// The hello gets the 32-byte random and session id, records.Identifiers, a one-element
		// zero byte segment, the extension array and the pre-shared-key option.
		var hello = new ClientHelloMessage(NamedGroup.Tls12, random, sessionId, records.Identifiers, (Segment<byte>)new byte[1], (Segment<TlsExtension>)extensions.ToArray(), preSharedKey);
		// When settings are present, WithCachedSession may return a different hello, and the rest
		// of the method continues with that one.
		var result = state.PostHandshakeHandlers.Match(settings => ClientHelloExtensions.WithCachedSession(hello, settings), () => hello);
		// Binders are only computed when the hello carries a pre_shared_key extension; otherwise
		// the hello is returned as built.
		if (!result.HasPreSharedKey) {
			return result;
		}


		return AttachBinders(result, preSharedKey, tickets);
	}


	/// <summary>
	/// hello.Binders is set from the serialized hello before CreateSignedRequest runs, so the
	/// signing step sees that form. This relies on preSharedKey holding a value. On success the
	/// signed items are appended to Attachments and the returned credentials become the final
	/// hello.
	/// </summary>
	private Tls13Result<ClientHelloMessage> AttachBinders(ClientHelloMessage hello, Option<PreSharedKeyExtension> preSharedKey, IEnumerable<SessionTicket> tickets) {
		hello.Binders = Version.Serialize(hello);
		var identities = preSharedKey.GetValue().Offer.Identities;
		var request = SignatureRequestFactory.CreateSignedRequest(hello, tickets, identities, messageBuilder, certificateVerifier);
		return MonadExtensions.Select(request, signed => {
			Attachments.AddRange(signed.Items);
			return signed.Credentials;
		});
	}


	/// <summary>
	/// Returns the configured versions unchanged, or throws TlsException when TLS 1.3 is not among
	/// them. Because it throws instead of returning a Tls13Result error, CreateClientHello aborts
	/// by exception.
	/// </summary>
	private static Segment<NamedGroup> GetSupportedVersions(HandshakeState state) {
		var versions = state.SupportedVersions;
		if (!versions.Contains(NamedGroup.Tls13)) {
			throw new Rebex.Net.TlsException(StringLookup.GetString(63594));
		}


		return versions;
	}
}

/// <summary>
/// Receives the message and records a CertificateVerify entry. The kind defaults to
/// CertificateRequest, and subclasses may pass another.
/// </summary>
internal class SignatureStep : HandshakeMessage4 {


	public SignatureStep(IEntryFactory entryFactory, HandshakeMessage4 parent, IBufferConverter converter, EntryKind kind = EntryKind.CertificateRequest)
		: base(entryFactory, converter, parent, kind) {
	}


	/// <summary>
	/// On success only the new entry is placed in the HandshakeContext.
	/// </summary>
	protected override Tls13Result<HandshakeContext> BuildResult(CertificateMessage message) {
		var added = MonadExtensions.Select(ReceiveMessage(message), received => new PairOne<UnitValue, IStreamEntry>(received, Context.AddEntry(this, EntryKind.CertificateVerify)));
		return MonadExtensions.Select(added, pair => new HandshakeContext(pair.RightValue));
	}
}

/// <summary>
/// Reuses the SignatureStep construction with EntryKind.Certificate and handles a
/// KeyExchangeMessage instead.
/// </summary>
internal class KeyExchangeStep : SignatureStep {

	public KeyExchangeStep(IEntryFactory entryFactory, IBufferConverter converter, HandshakeMessage4 parent)
		: base(entryFactory, parent, converter, EntryKind.Certificate) {
	}


	protected override Tls13Result<HandshakeContext> BuildResult(KeyExchangeMessage message) {
		// Three checks run in order: zero-length request context, then the signature algorithms
		// extension, then the certificate authorities extension. The first failure stops the
		// chain, so the message is never received or recorded.
		var algorithms = MonadExtensions.Bind2(CertificateRequestHandler.ValidateRequestContextIsZeroLength(message), requestContext => CertificateRequestHandler.ValidateSignatureAlgorithmsExtension(message), (requestContext, signatureAlgorithms) => new PairOne<UnitValue, UnitValue>(requestContext, signatureAlgorithms));
		var authorities = MonadExtensions.Bind2(algorithms, pair => CertificateRequestHandler.ValidateCertificateAuthoritiesExtension(message), (pair, certificateAuthorities) => new PairOne<PairOne<UnitValue, UnitValue>, UnitValue>(pair, certificateAuthorities));
		var received = MonadExtensions.Bind2(authorities, pair => ReceiveMessage(message), (pair, unit) => new PairOne<PairOne<PairOne<UnitValue, UnitValue>, UnitValue>, UnitValue>(pair, unit));
		var added = MonadExtensions.Select(received, pair => new PairOne<PairOne<PairOne<PairOne<UnitValue, UnitValue>, UnitValue>, UnitValue>, IStreamEntry>(pair, Context.AddEntry(this, EntryKind.CertificateRequest)));
		return MonadExtensions.Select(added, pair => new HandshakeContext(pair.RightValue));
	}
}

/// <summary>
/// Checks a peer CertificateVerify against the latest ClientHello, the certificate message and the
/// certificate identity, then records a Finished entry together with the parsed chain.
/// </summary>
internal class CertificateVerifyStep : HandshakeMessage4 {


	private const string ClientHelloAlgorithmNotAllowed = "CertificateVerify signature uses signature algorithm which is not allowed by the ClientHello-SignatureAlgorithms extension.";


	private const string ProtocolAlgorithmNotAllowed = "CertificateVerify signature uses signature algorithm which is not allowed by TLS 1.3 protocol.";


	private const string IncompatibleAlgorithm = "CertificateVerify signature uses signature algorithm which is not compatible with the provided certificate's public key.";


	private const string InvalidChain = "Cannot build valid certificate chain.";


	private readonly CertificateIdentity certificateIdentity;


	public CertificateVerifyStep(IEntryFactory entryFactory, HandshakeMessage4 parent, IBufferConverter converter, CertificateIdentity certificateIdentity)
		: base(entryFactory, converter, parent, EntryKind.CertificateVerify) {
		if (certificateIdentity == null) {
			throw new ArgumentNullException(StringLookup.GetString(65057));
		}


		this.certificateIdentity = certificateIdentity;
	}


	/// <summary>
	/// ValidateSignature must succeed before the message is received, and the chain it returns is
	/// placed in the context next to the new entry.
	/// </summary>
	protected override Tls13Result<HandshakeContext> BuildResult(CertificateVerifyMessage message) {
		var verified = MonadExtensions.Bind2(ValidateSignature(message), chain => ReceiveMessage(message), (chain, received) => new PairOne<Rebex.Security.Certificates.CertificateChain, UnitValue>(chain, received));
		var added = MonadExtensions.Select(verified, pair => AddVerifyEntry(pair));
		return MonadExtensions.Select(added, pair => new HandshakeContext(pair.RightValue, (Option<Rebex.Security.Certificates.CertificateChain>)pair.LeftValue.LeftValue));
	}


	private Tls13Result<Rebex.Security.Certificates.CertificateChain> ValidateSignature(CertificateVerifyMessage message) {
		// Takes the record store and the certificate message collected by earlier steps. Last
		// picks the most recent ClientHello when more than one is stored.
		var records = SingleMessageOfType<RecordStore>().GetValue();
		var clientHello = MessagesOfType<ClientHelloMessage>().Last();
		var certificate = SingleMessageOfType<CertificateMessage>().GetValue();
		var state = records.Context;
		var identity = ResolveAgainstParent(certificateIdentity);
		var signatureAlgorithm = message.SignatureScheme;
		// Single expects the hello to carry exactly one signature_algorithms extension.
		var schemes = clientHello.GetExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms).Single().GetValue<SignatureSchemeListExtension>();
		// The checks run cheapest first: the scheme was offered in the ClientHello, the identity
		// supports it, the chain parses, and the leaf fits the scheme. All is true for an empty
		// list, so an empty scheme list rejects every scheme.
		if (schemes.Schemes.All(scheme => scheme != signatureAlgorithm)) {
			return Tls13Error.IllegalParameter(StringLookup.GetString(63505));
		}


		if (!identity.IsSupportedScheme(signatureAlgorithm)) {
			return Tls13Error.IllegalParameter(StringLookup.GetString(63836));
		}


		var chain = certificateIdentity.ParseCertificateChain(certificate.CertificateEntries);
		if (chain.IsNone) {
			return Tls13Error.DecodeError(StringLookup.GetString(63940));
		}


		var certificateChain = chain.GetValue();
		if (!identity.HasLeafSignatureScheme(certificateChain, signatureAlgorithm)) {
			return Tls13Error.IllegalParameter(StringLookup.GetString(63910));
		}


		// The chain is validated against the session host name first. Only then is the transcript
		// hash read from Records and the signature checked over it; on success the parsed chain is
		// the result.
		return MonadExtensions.Bind2(MonadExtensions.Select(VerifyChain(identity, certificateChain, state.Session), unit => AttachTranscript(unit)), transcript => VerifySignature(certificateChain, message, (Segment<byte>)transcript.RightValue), (transcript, unit) => certificateChain);
	}


	private Tls13Result<UnitValue> VerifyChain(CertificateIdentity identity, Rebex.Security.Certificates.CertificateChain chain, HostName hostName) {
		var leaf = chain.LeafCertificate;
		// The log line names the leaf certificate when there is one, and logs a separate message
		// otherwise.
		if (leaf != null) {
			LoggerExtensions.LogFormat(Logger, Rebex.LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(64150), new object[] { chain.LeafCertificate.GetLogDescription() });
		} else {
			Logger.Write(Rebex.LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(64244));
		}


		var alert = identity.ValidateCertificateChain(chain, hostName);
		LoggerExtensions.LogFormat(Logger, Rebex.LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(64176), new object[] { alert });
		// An alert value of 0 counts as success; any other value is turned into a TLS alert error.
		if ((int)alert == 0) {
			return UnitValue.Instance;
		}


		return Tls13Error.FromAlertDescription(TlsValues.ToAlertDescription(alert));
	}


	private Tls13Result<UnitValue> VerifySignature(Rebex.Security.Certificates.CertificateChain chain, CertificateVerifyMessage message, Segment<byte> transcript) {
		Logger.Write(Rebex.LogLevel.Debug, StringLookup.GetString(28292), StringLookup.GetString(7791));
		// A false result from VerifyCertificateVerify becomes a DecryptError; the leaf
		// certificate's key is the one checked.
		var valid = certificateIdentity.VerifyCertificateVerify(chain.LeafCertificate, message.Signature, message.SignatureScheme, transcript, EntryState.Client);
		if (valid) {
			return UnitValue.Instance;
		}


		return Tls13Error.DecryptError();
	}


	/// <summary>
	/// Records a Finished entry, which happens only after both the chain and the signature have
	/// passed.
	/// </summary>
	private PairOne<PairOne<Rebex.Security.Certificates.CertificateChain, UnitValue>, IStreamEntry> AddVerifyEntry(PairOne<Rebex.Security.Certificates.CertificateChain, UnitValue> verified) {
		return new PairOne<PairOne<Rebex.Security.Certificates.CertificateChain, UnitValue>, IStreamEntry>(verified, Context.AddEntry(this, EntryKind.Finished));
	}


	/// <summary>
	/// Reads the transcript hash from Records at the moment it is called, which is after chain
	/// validation and before signature verification.
	/// </summary>
	private PairOne<UnitValue, TranscriptHash> AttachTranscript(UnitValue unit) {
		return new PairOne<UnitValue, TranscriptHash>(unit, Records.GetValue().TranscriptHash);
	}
}
