/*
 * Handles messages that arrive once the handshake is established. A session ticket message is
 * recorded and then turned into a ticket through the message builder. A certificate request is
 * checked step by step before client certificate entries are built for it. A key update is
 * recorded and, when the peer asks for one, answered with a new key update. Each path chains its
 * steps with MonadExtensions.Bind2, so the first failing step's error becomes the result and the
 * later steps do not run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class ClientCertificateHandler : HandshakeMessage4
{
    private readonly CertificateIdentity _identity;
    private readonly HandshakeSettings _settings;
    /// <summary>
    /// The constructor wraps this in DelegateExtensions.MemoizeOnce, so CreateTicketIdentity runs
    /// when a ticket is issued rather than at construction.
    /// </summary>
    private readonly Func<TicketIdentity> _ticketIdentity;
    private readonly HashResolver _hashResolver;
    private readonly KeyProvider3 _keyProvider;
    private readonly MessageBuilder _messageBuilder;

    /// <summary>
    /// Throws ArgumentNullException when the key provider, identity, settings, message builder or
    /// hash resolver is null. The other arguments go unchecked to the base, which is created with
    /// the Established entry kind.
    /// </summary>
    public ClientCertificateHandler(IEntryFactory factory, HandshakeMessage4 parent, IBufferConverter converter, KeyProvider3 keyProvider, CertificateIdentity identity, HandshakeSettings settings, MessageBuilder messageBuilder, HashResolver hashResolver)
        : base(factory, converter, parent, EntryKind.Established)
    {
        if (keyProvider == null)
            throw new ArgumentNullException(StringLookup.GetString(60717));
        if (identity == null)
            throw new ArgumentNullException(StringLookup.GetString(65057));
        if (settings == null)
            throw new ArgumentNullException(StringLookup.GetString(65230));
        if (messageBuilder == null)
            throw new ArgumentNullException(StringLookup.GetString(65262));
        if (hashResolver == null)
            throw new ArgumentNullException(StringLookup.GetString(58259));

        _keyProvider = keyProvider;
        _identity = identity;
        _settings = settings;
        _messageBuilder = messageBuilder;
        _hashResolver = hashResolver;
        _ticketIdentity = CreateTicketIdentity;
        _ticketIdentity = DelegateExtensions.MemoizeOnce(_ticketIdentity);
    }

    protected override Tls13Result<HandshakeContext> BuildResult(NewSessionTicketMessage message)
    {
        // Records the ticket message before issuing the ticket. If recording fails, no ticket is
        // issued and that error is returned; otherwise CreateTicketContext wraps the ticket.
        return MonadExtensions.Bind2(ReceiveMessage(message), u => IssueTicket(message), CreateTicketContext);
    }

    protected override Tls13Result<HandshakeContext> BuildResult(KeyExchangeMessage message)
    {
        // Both build steps share this writer clone, and it is disposed when the method returns,
        // including on the error path.
        using (HandshakeWriter scope = Records.GetValue().Clone())
        {
            // The checks run in order and stop at the first error. The last ClientHello must have
            // offered post-handshake authentication, the request context must be non-empty and
            // unseen, and both extensions must be valid before the message is recorded.
            Tls13Result<UnitValue> validated = CheckPostHandshakeAuthAllowed();
            validated = MonadExtensions.Bind2(validated, u => CertificateRequestHandler.ValidateRequestContextNotEmpty(message), (u, v) => v);
            validated = MonadExtensions.Bind2(validated, u => CheckRequestContextUnique(message), (u, v) => v);
            validated = MonadExtensions.Bind2(validated, u => CertificateRequestHandler.ValidateSignatureAlgorithmsExtension(message), (u, v) => v);
            validated = MonadExtensions.Bind2(validated, u => CertificateRequestHandler.ValidateCertificateAuthoritiesExtension(message), (u, v) => v);
            validated = MonadExtensions.Bind2(validated, u => ReceiveMessage(message), (u, v) => v);

            // Resolves the identity against the parent and starts an empty list, which the next
            // step fills with guards for the certificates it builds.
            var prepared = MonadExtensions.Select(validated, u => new
            {
                Identity = ResolveAgainstParent(_identity),
                Certificates = new List<DisposableGuard>(),
                State = Content.GetValue()
            });

            var built = MonadExtensions.Bind2(
                prepared,
                p => CertificateRequestHandler.BuildClientCertificates((Option<KeyExchangeMessage>)message, p.State, p.Certificates, p.Identity, scope, this),
                (p, list) => p);

            // Builds the entries with false as the fourth argument. The resulting context carries
            // every guard gathered in the list, as an array.
            return MonadExtensions.Bind2(
                built,
                p => CertificateRequestHandler.BuildCertificateEntries(p.Certificates, _settings, p.State, false, scope, this),
                (p, list) => new HandshakeContext(this, (Segment<DisposableGuard>)p.Certificates.ToArray()));
        }
    }

    protected override Tls13Result<HandshakeContext> BuildResult(KeyUpdateMessage message)
    {
        // AcceptKeyUpdate always succeeds, so the message is always recorded. RespondToKeyUpdate
        // then decides whether to reply, which leaves the context holding zero or one guard.
        Tls13Result<UnitValue> received = MonadExtensions.Bind2(AcceptKeyUpdate(message), u => ReceiveMessage(message), (u, v) => v);
        return MonadExtensions.Bind2(
            received,
            u => RespondToKeyUpdate(message),
            (u, guard) => new HandshakeContext(this, (Segment<DisposableGuard>)OptionExtensions.AsEnumerable(guard).ToArray()));
    }

    private Tls13Result<SessionTicket> IssueTicket(NewSessionTicketMessage message)
    {
        // Issues the ticket from the message's ticket data, the current Content value and the
        // shared ticket identity.
        return (Tls13Result<SessionTicket>)_messageBuilder.Issue(message.ToTicket(), Content.GetValue(), _ticketIdentity());
    }

    private TicketIdentity CreateTicketIdentity()
    {
        // Takes the peer chain from the attachment's session descriptor when one is present there,
        // and otherwise from the first certificate message. GetValue then requires one of the two
        // to yield a chain.
        CertificateChain peerChain = OptionExtensions
            .Flatten(OptionExtensions.Select(AttachmentQueue, ticket => ticket.Session.Descriptor.SecondChain))
            .OrElse(FindPeerChain)
            .GetValue();

        // Server names come from the last ClientHello's server name extension, and the list stays
        // empty without one. SingleOrDefault throws if that extension appears more than once.
        ClientHelloMessage hello = MessagesOfType<ClientHelloMessage>().Last();
        TlsExtension serverNameExtension = hello.GetExtensions(ExtensionType.ServerName).SingleOrDefault();
        Segment<HostName> serverNames = Segment<HostName>.Empty;
        if (serverNameExtension != null)
        {
            ServerNameExtension serverName = serverNameExtension.GetValue<ServerNameExtension>();
            serverNames = serverName.Names;
        }

        // The server hello that is not a retry request supplies the cipher suite from which the
        // resolver picks the hash algorithm.
        ServerHelloMessage serverHello = MessagesOfType<ServerHelloMessage>().SingleOrDefault(m => !m.IsRetryRequest);
        HashingAlgorithmId hashAlgorithm = _hashResolver.GetHashAlgorithm((SignatureScheme)serverHello.CipherSuite);

        // Builds the client's own chain only when SingleMessageOfType yields a request. The chain
        // stays empty otherwise, or when no chain matches the requested authorities.
        Option<CertificateChain> ownChain = OptionExtensions.BindWith(
            OptionExtensions.Select(SingleMessageOfType<KeyExchangeMessage>(), request => new { Request = request, Identity = ResolveAgainstParent(_identity) }),
            p => CertificateRequestHandler.BuildCertificateChainForAuthorities(p.Identity, p.Request),
            (p, chain) => chain);

        CertificateChainPair chains = new CertificateChainPair(ownChain, (Option<CertificateChain>)peerChain);
        // Captures SequenceNumber at the moment the identity is created.
        return new TicketIdentity(SequenceNumber, chains, serverNames, hashAlgorithm);
    }

    private Option<CertificateChain> FindPeerChain()
    {
        // Parses only the first certificate message.
        CertificateMessage certificateMessage = MessagesOfType<CertificateMessage>().First();
        return _identity.ParseCertificateChain(certificateMessage.CertificateEntries);
    }

    private Tls13Result<UnitValue> CheckRequestContextUnique(KeyExchangeMessage request)
    {
        // Compares the new context byte by byte with the context of each stored request. Any match
        // is rejected as an illegal parameter.
        byte[] context = request.RequestContext.ToArray();
        if (MessagesOfType<KeyExchangeMessage>().Any(m => ByteArrayUtilities.ArrayEquals(m.RequestContext.ToArray(), context)))
            return (Tls13Result<UnitValue>)Tls13Error.IllegalParameter(StringLookup.GetString(65174));
        return (Tls13Result<UnitValue>)UnitValue.Instance;
    }

    private Tls13Result<UnitValue> CheckPostHandshakeAuthAllowed()
    {
        // Uses the last ClientHello, so after a retry the second hello's extensions decide.
        ClientHelloMessage hello = MessagesOfType<ClientHelloMessage>().Last();
        if (!hello.HasExtension(ExtensionType.PostHandshakeAuth))
            return (Tls13Result<UnitValue>)Tls13Error.UnexpectedMessage(StringLookup.GetString(65298));
        return (Tls13Result<UnitValue>)UnitValue.Instance;
    }

    private Tls13Result<Option<DisposableGuard>> RespondToKeyUpdate(KeyUpdateMessage message)
    {
        // Only a key update that asks for a reply triggers one. The reply itself does not ask
        // back, so the two sides do not keep updating each other.
        if (message.UpdateRequest != CompressionMode.Requested)
            return (Tls13Result<Option<DisposableGuard>>)Option<DisposableGuard>.Empty;
        return MonadExtensions.Select(SendKeyUpdate(), OptionBase.Some<DisposableGuard>);
    }

    private Tls13Result<DisposableGuard> SendKeyUpdate()
    {
        // Takes the current application cipher state and advances Content, then encodes and
        // records the update. The guard holds the update message and the taken state.
        var prepared = MonadExtensions.Select(AdvanceReceiveState(), state => new { State = state, Update = new KeyUpdateMessage(CompressionMode.None) });
        var encoded = MonadExtensions.Bind2(prepared, p => EncodeMessage(p.Update), (p, message) => new { p.State, p.Update, Encoded = message });
        return MonadExtensions.Bind2(
            encoded,
            e => ReceiveMessage(e.Encoded),
            (e, u) => new DisposableGuard(e.Update, (Option<CipherState>)e.State.Unwrap(), true));
    }

    private Tls13Result<CipherState> AdvanceReceiveState()
    {
        // Content is advanced even when no application state was stored, because the advance
        // happens before GetValue runs.
        Option<CipherState> state = RemoveItem(ItemKey.Application);
        Content = OptionExtensions.Select(Content, s => _keyProvider.NextState(s));
        // GetValue requires that a cipher state was stored under ItemKey.Application when the
        // update arrives.
        return (Tls13Result<CipherState>)state.GetValue();
    }

    private static Tls13Result<UnitValue> AcceptKeyUpdate(KeyUpdateMessage message)
    {
        return (Tls13Result<UnitValue>)UnitValue.Instance;
    }

    private HandshakeContext CreateTicketContext(UnitValue unit, SessionTicket ticket)
    {
        return new HandshakeContext(this, (Option<SessionTicket>)ticket);
    }
}
