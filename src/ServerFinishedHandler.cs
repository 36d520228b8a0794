/*
 * Processes the server's Finished message on the client side of a TLS 1.3 handshake and moves the
 * shared handshake state on to the established stage. BuildResult chains private steps through
 * MonadExtensions over Tls13Result, each step's value feeding the next. The steps check the verify
 * data, record the message, and derive server application keys and traffic secrets into Content.
 * They then send EndOfEarlyData when the server accepted early data, build the client certificate
 * messages, and derive the resumption secret. Cipher states kept under ItemKey entries are
 * consumed by removal, so the steps depend on the order set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class ServerFinishedHandler : HandshakeMessage4 {
    public const string BadServerFinishedMessage = "Bad server FinishedMessage.VerifyData.";
    private readonly HandshakeSettings settings;
    private readonly CertificateIdentity identity;
    private readonly KeyProvider3 keyProvider;
    public ServerFinishedHandler(IEntryFactory factory, HandshakeMessage4 parent, IBufferConverter converter, KeyProvider3 keyProvider, HandshakeSettings settings, CertificateIdentity identity) : base(factory, converter, parent, EntryKind.Finished) {
        if (settings == null) {
            throw new ArgumentNullException(StringLookup.GetString(65230));
        }
        if (identity == null) {
            throw new ArgumentNullException(StringLookup.GetString(65057));
        }
        this.keyProvider = keyProvider;
        this.settings = settings;
        this.identity = identity;
    }
    /// <summary>
    /// Verification must run before ReceiveMessage adds this Finished to the transcript, because
    /// the server's MAC covers the transcript only up to its own Finished. It reads the pending
    /// state with GetItem, and the following step then removes it. Traffic secrets are derived
    /// after the message is recorded, so they cover the server Finished.
    /// </summary>
    protected override Tls13Result<HandshakeContext> BuildResult(FinishedMessage message) {
        var started = MonadExtensions.Select(VerifyServerFinished(message), unit => new { Messages = new List<DisposableGuard>() });
        var received = MonadExtensions.Bind2(started, state => ReceiveMessage(message), (state, unit) => state);
        var serverKeysApplied = MonadExtensions.Bind2(received, state => ApplyServerApplicationKeys(), (state, unit) => state.Messages);
        var withKeyExchange = MonadExtensions.Select(serverKeysApplied, messages => new { Messages = messages, KeyExchange = SingleMessageOfType<KeyExchangeMessage>() });
        var withIdentity = MonadExtensions.Select(withKeyExchange, state => new { state.Messages, state.KeyExchange, Identity = ResolveAgainstParent(identity) });
        var withClientState = MonadExtensions.Select(withIdentity, state => new { state.Messages, state.KeyExchange, state.Identity, ClientState = RemoveItem(ItemKey.Handshake).GetValue() });
        var trafficDerived = MonadExtensions.Bind2(withClientState, state => DeriveTrafficSecrets(), (state, unit) => state);
        var withEarlyData = MonadExtensions.Bind2(trafficDerived, state => GetEarlyDataExtension(), (state, earlyData) => new { state.Messages, state.KeyExchange, state.Identity, state.ClientState, EarlyData = earlyData });
        var earlyDataClosed = MonadExtensions.Bind2(withEarlyData, state => SendEndOfEarlyData(state.Messages, state.EarlyData), (state, messages) => state);
        var withWriter = MonadExtensions.Select(earlyDataClosed, state => new { state.Messages, state.KeyExchange, state.Identity, state.ClientState, Writer = Records.GetValue() });
        var certificatesBuilt = MonadExtensions.Bind2(withWriter, state => CertificateRequestHandler.BuildClientCertificates(state.KeyExchange, state.ClientState, state.Messages, state.Identity, state.Writer, this), (state, certificates) => state);
        var entriesBuilt = MonadExtensions.Bind2(certificatesBuilt, state => CertificateRequestHandler.BuildCertificateEntries(state.Messages, settings, state.ClientState, true, state.Writer, this), (state, entries) => state.Messages);
        var resumptionDerived = MonadExtensions.Bind2(entriesBuilt, messages => DeriveResumptionSecret(), (messages, unit) => messages);
        // The new Established entry is linked to this handler and returned inside the
        // HandshakeContext, together with the queued messages and any client certificate chain.
        var withNext = MonadExtensions.Select(resumptionDerived, messages => new { Messages = messages, Next = Context.AddEntry(this, EntryKind.Established) });
        return MonadExtensions.Bind2(withNext, state => GetClientCertificate(), (state, chain) => new HandshakeContext(state.Next, state.Messages.ToArray(), chain));
    }
    private Tls13Result<UnitValue> DeriveResumptionSecret() {
        // Replaces Content with the resumption secret that the key provider derives from the
        // current state and the record writer.
        Content = OptionExtensions.BindWith(Content, state => Records, (state, writer) => keyProvider.DeriveResumptionSecret(state, writer));
        return UnitValue.Instance;
    }
    private Tls13Result<Option<Rebex.Security.Certificates.CertificateChain>> GetClientCertificate() {
        // Takes the first certificate chain from the session descriptor of the queued attachment,
        // if one is present.
        return OptionExtensions.BindWith(AttachmentQueue, ticket => ticket.Session.Descriptor.FirstChain, (ticket, chain) => chain);
    }
    private Tls13Result<UnitValue> ApplyServerApplicationKeys() {
        // Removing the pending server state takes it out of the item store. That store is where
        // the verify step read it.
        CipherState serverState = RemoveItem(ItemKey.HandshakePending).GetValue();
        Content = keyProvider.DeriveApplicationState(serverState);
        return UnitValue.Instance;
    }
    private Tls13Result<UnitValue> VerifyServerFinished(FinishedMessage message) {
        Segment<byte> verifyData = message.VerifyData;
        HandshakeWriter writer = Records.GetValue();
        TranscriptHash transcript = writer.TranscriptHash;
        CipherState serverState = GetItem(ItemKey.HandshakePending).GetValue();
        // A failed MAC yields a decrypt error, which is the alert TLS 1.3 prescribes for bad
        // Finished verify data.
        if (!settings.VerifyMac(serverState.Resource.ChainState, transcript, verifyData, writer.HashAlgorithm)) {
            return Tls13Error.DecryptError(StringLookup.GetString(50189));
        }
        return UnitValue.Instance;
    }
    private Tls13Result<UnitValue> DeriveTrafficSecrets() {
        // Like the resumption step, this swaps Content for the provider's output combined with the
        // record writer.
        Content = OptionExtensions.BindWith(Content, state => Records, (state, writer) => keyProvider.DeriveTrafficSecrets(state, writer));
        return UnitValue.Instance;
    }
    private Tls13Result<List<DisposableGuard>> SendEndOfEarlyData(List<DisposableGuard> messages, EarlyDataExtension earlyData) {
        // The early cipher state is removed in both branches. Either it is disposed here, or the
        // guard on the next lines takes ownership of it.
        CipherState earlyState = RemoveItem(ItemKey.Early).GetValue();
        if (!earlyData.IsInitialized) {
            earlyState.Unwrap().Dispose();
            return messages;
        }
        var endOfEarlyData = new EndOfEarlyDataMessage2();
        messages.Add(new DisposableGuard(endOfEarlyData, earlyState, true));
        // The encoded EndOfEarlyData is passed through ReceiveMessage, so it enters the transcript
        // ahead of the client's own Finished.
        return MonadExtensions.Bind2(EncodeMessage(endOfEarlyData), encoded => ReceiveMessage(encoded), (encoded, unit) => messages);
    }
    private Tls13Result<EarlyDataExtension> GetEarlyDataExtension() {
        EncryptedExtensionsMessage encryptedExtensions = SingleMessageOfType<EncryptedExtensionsMessage>().GetValue();
        // SingleOrDefault throws if the extension appears more than once.
        TlsExtension extension = encryptedExtensions.GetExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData).SingleOrDefault();
        // When the extension is absent, the default value is used. It is not initialized, so
        // SendEndOfEarlyData only disposes the early state.
        EarlyDataExtension earlyData = extension == null ? default(EarlyDataExtension) : extension.GetValue<EarlyDataExtension>();
        return earlyData;
    }
}
