/*
 * Checks a TLS 1.3 ServerHello that a client has received and turns it into the next handshake
 * context, or, when the message is a retry request, builds a replacement ClientHello. Each step
 * returns a Tls13Result, and MonadExtensions.Bind2/Select chain the steps so the first failing
 * step's Tls13Error becomes the result and no later step runs. The normal path checks the version,
 * the absence of ALPN, the session id echo, the compression and the cipher suite. It then resolves
 * the PSK and key share choice, stores the ticket and writer, computes the early cipher state,
 * records the message and derives the handshake state. State passes between steps through the
 * inherited Records, Content, Attachments and AttachmentQueue members and a RecordStore entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionType = Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType;
using HashingAlgorithmId = Rebex.Security.Cryptography.HashingAlgorithmId;
using LogLevel = Rebex.LogLevel;
using TlsCipher = Rebex.Net.TlsCipher;

internal class ServerHelloState : HandshakeMessage4
{
    const string ExceptionMessage1 = "SupportedVersions extension - invalid number of extensions (expected 1).";
    const string ExceptionMessage2 = "SupportedVersions extension - SupportedVersions does not have valid SelectedVersion property.";
    const string ExceptionMessage3 = "SupportedVersions extension - expected Tls13 version.";
    const string ExceptionMessage4 = "HelloRetryRequest message - received HelloRetryRequestMessage, but one was already processed.";
    const string ExceptionMessage5 = "Cookie extension - invalid number of extensions (expected max 1).";
    const string ExceptionMessage6 = "KeyShare extension - unexpected KeyShareEntry. KeyShareClientHello extension does not allow server entry.";
    const string ExceptionMessage7 = "KeyShare extension - invalid number of extensions (expected 1).";
    const string ExceptionMessage8 = "PresharedKey extension - invalid number of extensions (expected 1).";
    const string ExceptionMessage9 = "KeyShare extension - KeyShareHelloRetryRequest.SelectedGroup != KeyShareServerHello.ServerShare.Group.";
    const string ExceptionMessage10 = "ServerHello message - unexpected LegacyCompressionMethod value.";
    const string ExceptionMessage11 = "ServerHello message - unexpected CipherSuite value. ClientHello does not allow cipher suite.";
    const string ExceptionMessage12 = "ServerHello message - found old TLS version flag in the Random value.";
    const string ExceptionMessage13 = "ServerHello message - unexpected LegacySessionIdEcho value. ClientHello has different LegacySessionId value.";
    const string ExceptionMessage14 = "AppLayerProtocolNegotiation extension is not allowed in ServerHello message.";
    const string ExceptionMessage15 = "PresharedKey extension is not allowed in ServerHello message.";
    const string ExceptionMessage16 = "PresharedKeyExtension.SelectedIdentity out of range.";
    const string ExceptionMessage17 = "Server hash algorithm in cipher suite does not match PSK ticket hash algorithm.";
    const string ExceptionMessage18 = "ClientHello does not allow PskDHeKe in the PskKeyExchangeModesExtension, but ServerHello contains KeyServerShare extension.";
    const string ExceptionMessage19 = "ClientHello does not allow Psk(only)ke in the PskKeyExchangeModesExtension, but ServerHello does not contain KeyServerShare extension.";

    readonly CertificateVerifier _verifier;
    readonly HashResolver _hashResolver;
    readonly KeyProvider3 _keyProvider;
    readonly CertificateSource _keySource;

    /// <summary>
    /// keySource, hashResolver and verifier must be non-null or an ArgumentNullException is thrown;
    /// keyProvider is stored as given.
    /// </summary>
    public ServerHelloState(IEntryFactory factory, HandshakeMessage4 nextState, IBufferConverter converter,
        CertificateSource keySource, HashResolver hashResolver, KeyProvider3 keyProvider, CertificateVerifier verifier)
        : base(factory, converter, nextState, EntryKind.ClientHello)
    {
        if (keySource == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(50421));
        }
        if (hashResolver == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(58259));
        }
        if (verifier == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(50327));
        }
        _keySource = keySource;
        _hashResolver = hashResolver;
        _keyProvider = keyProvider;
        _verifier = verifier;
    }

    /// <summary>
    /// A retry request takes its own path; otherwise the steps below run strictly in order, and
    /// each anonymous object carries forward only the values later steps read.
    /// </summary>
    protected override Tls13Result<HandshakeContext> BuildResult(ServerHelloMessage message)
    {
        if (message.IsRetryRequest)
        {
            return ProcessHelloRetryRequest(message);
        }

        var versionChecked = MonadExtensions.Bind2(GetSelectedVersion(message), version => ValidateNoAlpn(message),
            (version, unit) => new { Version = version });
        // Last() picks the most recent ClientHello, which after a retry is the rebuilt one, so
        // session id, cipher suite and PSK checks compare against what was actually sent last.
        var lastHello = MonadExtensions.Bind2(versionChecked,
            s => MonadExtensions.Wrap(MessagesOfType<ClientHelloMessage>().Last()),
            (s, hello) => new { s.Version, ClientHello = hello });
        var firstHello = MonadExtensions.Bind2(lastHello,
            s => MonadExtensions.Wrap(MessagesOfType<ClientHelloMessage>().First()),
            (s, first) => new { s.Version, s.ClientHello, FirstClientHello = first });
        var cipherSuite = MonadExtensions.Bind2(firstHello, s => ValidateServerHelloParameters(message, s.ClientHello),
            (s, suite) => new { s.Version, s.ClientHello, CipherSuite = suite });
        var pskState = MonadExtensions.Bind2(cipherSuite, s => ResolvePskState(message, s.ClientHello),
            (s, state) => new { s.Version, s.ClientHello, s.CipherSuite, State = state });
        // The PSK mode and ticket hash checks run only after ResolvePskState, because both read
        // the chosen ticket and key share from its state.
        var modesChecked = MonadExtensions.Bind2(pskState, s => ValidatePskModes(s.State, s.ClientHello), (s, unit) => s);
        var ticketChecked = MonadExtensions.Bind2(modesChecked, s => ValidateTicketHash(s.State.Ticket, s.CipherSuite), (s, unit) => s);
        var groups = MonadExtensions.Select(ticketChecked, s => new
        {
            s.Version,
            s.CipherSuite,
            s.State,
            Groups = s.ClientHello.GetExtensions(ExtensionType.SupportedGroups).Single().GetValue<SupportedGroupsExtension>()
        });
        var keyShareChecked = MonadExtensions.Bind2(groups, s => ValidateKeyShare(s.State.KeyShare, s.Groups), (s, unit) => s);
        var ticketsStored = MonadExtensions.Bind2(keyShareChecked, s => StoreTickets(s.State.Ticket), (s, unit) => s);
        // The writer must be stored before ComputeCipherState and DeriveHandshakeState run, since
        // both read it back through Records.GetValue().
        var writer = MonadExtensions.Bind2(ticketsStored, s => PrepareWriter(s.CipherSuite),
            (s, w) => new { s.Version, s.CipherSuite, s.State, Writer = w });
        var writerStored = MonadExtensions.Bind2(writer, s => StoreWriter(s.Writer), (s, unit) => s);
        var cipherState = MonadExtensions.Bind2(writerStored, s => ComputeCipherState(s.State),
            (s, state) => new { s.Version, s.CipherSuite, s.State, CipherState = state });
        // The ServerHello is passed to ReceiveMessage after the early cipher state exists and
        // before the handshake state is derived.
        var received = MonadExtensions.Bind2(cipherState, s => ReceiveMessage(message), (s, unit) => s);
        var derived = MonadExtensions.Bind2(received, s => DeriveHandshakeState(s.CipherState, s.State.KeyShare, s.CipherSuite),
            (s, state) => s);
        var withGroup = MonadExtensions.Select(derived, s => new
        {
            s.Version,
            s.CipherSuite,
            s.State,
            Group = s.State.KeyShare.Match<ExtensionType2>(share => share.KeyShare.Group, () => default(ExtensionType2))
        });
        var logged = MonadExtensions.Select(withGroup, s =>
        {
            LogNegotiation(s.State, s.Version, s.Group, s.CipherSuite);
            return s;
        });
        var cipher = MonadExtensions.Select(logged, s => TlsValues.CreateTlsCipher(s.Version, s.Group, s.CipherSuite));
        return MonadExtensions.Select(cipher,
            c => new HandshakeContext(Context.AddEntry(this, EntryKind.ServerHello), (Option<TlsCipher>)c));
    }

    /// <summary>
    /// ReceiveMessage runs before ValidateSingleServerHello, so the count it checks already
    /// includes this message: a first retry request gives a count of 1 and passes, while a second
    /// ServerHello makes it 2 and fails.
    /// </summary>
    protected virtual Tls13Result<HandshakeContext> ProcessHelloRetryRequest(ServerHelloMessage message)
    {
        var received = MonadExtensions.Bind2(GetSelectedVersion(message), version => ReceiveMessage(message),
            (version, unit) => new { Version = version });
        var single = MonadExtensions.Bind2(received, s => ValidateSingleServerHello(), (s, unit) => s);
        var clientHello = MonadExtensions.Bind2(single,
            s => MonadExtensions.Wrap(MessagesOfType<ClientHelloMessage>().Last()),
            (s, hello) => new { ClientHello = hello });
        var cipherSuite = MonadExtensions.Bind2(clientHello, s => ValidateServerHelloParameters(message, s.ClientHello),
            (s, suite) => new { s.ClientHello, CipherSuite = suite });
        var retry = MonadExtensions.Bind2(cipherSuite, s => GetHelloRetryKeyShare(message),
            (s, r) => new { s.ClientHello, s.CipherSuite, Retry = r });
        var keyShare = MonadExtensions.Select(retry, s => new
        {
            s.ClientHello,
            s.CipherSuite,
            s.Retry,
            KeyShare = s.ClientHello.GetExtensions(ExtensionType.KeyShare).SingleOrDefault()
        });
        var groups = MonadExtensions.Select(keyShare, s => new
        {
            s.ClientHello,
            s.CipherSuite,
            s.Retry,
            s.KeyShare,
            Groups = s.ClientHello.GetExtensions(ExtensionType.SupportedGroups).Single().GetValue<SupportedGroupsExtension>()
        });
        // The selected group must be one the client listed, and the client must not already have
        // offered a share for it.
        var groupChecked = MonadExtensions.Bind2(groups, s => ValidateSelectedGroupSupported(s.Retry, s.Groups), (s, unit) => s);
        var entriesChecked = MonadExtensions.Bind2(groupChecked, s => ValidateKeyShareEntries(s.Retry, s.KeyShare), (s, unit) => s);
        var cookie = MonadExtensions.Bind2(entriesChecked, s => GetCookie(message),
            (s, c) => new { s.ClientHello, s.CipherSuite, s.Retry, Cookie = c });
        // BuildRetryExtensions loads a new private key and registers it in the RecordStore as a
        // side effect of this Select.
        var extensions = MonadExtensions.Select(cookie, s => new
        {
            s.ClientHello,
            s.CipherSuite,
            Extensions = BuildRetryExtensions(s.ClientHello, s.Cookie, s.Retry).ToArray()
        });
        var hash = MonadExtensions.Select(extensions, s => new
        {
            s.ClientHello,
            s.CipherSuite,
            s.Extensions,
            Hash = _hashResolver.GetHashAlgorithm(s.CipherSuite)
        });
        // Binders are applied to the previous ClientHello using the hash algorithm of the chosen
        // cipher suite; the hasher lives only for that call.
        var withBinders = MonadExtensions.Bind2(hash, s => ApplyBinders(s.ClientHello, s.Hash),
            (s, hello) => new { s.CipherSuite, s.Extensions, BoundHello = hello });
        var retryHello = MonadExtensions.Bind2(withBinders,
            s => CreateRetryClientHello(s.BoundHello, message, s.CipherSuite, (Segment<TlsExtension>)s.Extensions),
            (s, hello) => new { RetryHello = hello });
        var encoded = MonadExtensions.Bind2(retryHello, s => EncodeMessage(s.RetryHello),
            (s, data) => new { s.RetryHello, Encoded = data });
        // The encoded retry hello goes through ReceiveMessage, and the context is built with this
        // state itself, carrying the new ClientHello as its message.
        return MonadExtensions.Bind2(encoded, s => ReceiveMessage(s.Encoded),
            (s, unit) => new HandshakeContext(this, (HandshakeMessage2)s.RetryHello));
    }

    /// <summary>
    /// Key exchange modes are checked only when a ticket was selected; with no ticket the result is
    /// success.
    /// </summary>
    private static Tls13Result<UnitValue> ValidatePskModes(PreSharedKeyState state, ClientHelloMessage clientHello)
    {
        return state.Ticket.Match<Tls13Result<UnitValue>>(
            ticket => ValidatePskKeyExchangeModes(state, clientHello),
            () => UnitValue.Instance);
    }

    /// <summary>
    /// Single() throws if the ClientHello has no PskKeyExchangeModes extension or has more than
    /// one. With only psk_ke allowed the server must send no key share, and with only psk_dhe_ke
    /// allowed it must send one; if both or neither mode is set, either shape passes.
    /// </summary>
    private static Tls13Result<UnitValue> ValidatePskKeyExchangeModes(PreSharedKeyState state, ClientHelloMessage clientHello)
    {
        PskKeyExchangeModesExtension modes = clientHello.GetExtensions(ExtensionType.PskKeyExchangeModes).Single()
            .GetValue<PskKeyExchangeModesExtension>();
        Option<KeyShareServerHelloExtension> keyShare = state.KeyShare;
        if (modes.SupportsPskKe() && !modes.SupportsPskDheKe() && keyShare.IsSome)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(52833));
        }
        if (!modes.SupportsPskKe() && modes.SupportsPskDheKe() && keyShare.IsNone)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(53083));
        }
        return MonadExtensions.Wrap(UnitValue.Instance);
    }

    /// <summary>
    /// The summary line is built lazily, so formatting happens only when Info logging is on; the
    /// ticket key bytes are written at Debug level, guarded by a Verbose check.
    /// </summary>
    private UnitValue LogNegotiation(PreSharedKeyState state, NamedGroup version, ExtensionType2 group, SignatureScheme cipherSuite)
    {
        LoggerExtensions.LogLazy(Logger, LogLevel.Info, StringLookup.GetString(28292), () => StringUtilities.Format(
            StringLookup.GetString(53130),
            new object[]
            {
                TlsValues.GetProtocolVersionDisplay(version),
                TlsValues.GetNamedGroupDisplayName(group),
                TlsValues.GetCipherSuiteHashName(cipherSuite)
            }));
        if (state.Ticket.IsSome)
        {
            SessionTicket ticket = state.Ticket.GetValue().Session;
            Logger.Write(LogLevel.Info, StringLookup.GetString(28292), StringLookup.GetString(50308));
            if (LoggerExtensions.IsEnabled(Logger, LogLevel.Verbose))
            {
                LoggerExtensions.LogBuffer(Logger, LogLevel.Debug, StringLookup.GetString(28292),
                    StringUtilities.Format(StringLookup.GetString(50521), new object[] { ticket.IssuedAt, ticket.ExpiresAt }),
                    ticket.Material.Key);
            }
        }
        return UnitValue.Instance;
    }

    /// <summary>
    /// Rejects a message that HasRetryRandom reports on, then requires exactly one
    /// SupportedVersions extension holding a single version equal to NamedGroup.Tls13, which is
    /// returned.
    /// </summary>
    private static Tls13Result<NamedGroup> GetSelectedVersion(ServerHelloMessage message)
    {
        if (message.HasRetryRandom())
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(50495));
        }
        IEnumerable<TlsExtension> extensions = message.GetExtensions(ExtensionType.SupportedVersions);
        // Zero or two SupportedVersions extensions both fail here, so the Single() below cannot
        // throw.
        if (!extensions.Any() || extensions.Count() > 1)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(50561));
        }
        SupportedVersionsExtension supportedVersion = extensions.Single().GetValue<SupportedVersionsExtension>();
        if (!supportedVersion.IsSingleVersion)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(50751));
        }
        if (supportedVersion.SingleVersion != NamedGroup.Tls13)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(50856));
        }
        return supportedVersion.SingleVersion;
    }

    /// <summary>
    /// The using block disposes the hash computer as soon as WithBinders returns.
    /// </summary>
    private Tls13Result<ClientHelloMessage> ApplyBinders(ClientHelloMessage clientHello, HashingAlgorithmId algorithm)
    {
        using (HashComputer2 hasher = _hashResolver.CreateHashComputer(algorithm))
        {
            return clientHello.WithBinders(hasher);
        }
    }

    /// <summary>
    /// Session id, compression and cipher suite are checked in that order; the first error wins,
    /// and on success only the cipher suite value is returned.
    /// </summary>
    private static Tls13Result<SignatureScheme> ValidateServerHelloParameters(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        var compressionChecked = MonadExtensions.Bind2(ValidateSessionId(serverHello, clientHello),
            unit => ValidateCompression(serverHello),
            (first, second) => new { First = first, Second = second });
        return MonadExtensions.Bind2(compressionChecked, s => ValidateCipherSuite(serverHello, clientHello), (s, suite) => suite);
    }

    /// <summary>
    /// Expects exactly one ServerHello in the recorded messages, which includes the one just
    /// received.
    /// </summary>
    private Tls13Result<UnitValue> ValidateSingleServerHello()
    {
        if (MessagesOfType<ServerHelloMessage>().Count() == 1)
        {
            return MonadExtensions.Wrap(UnitValue.Instance);
        }
        return Tls13Error.UnexpectedMessage(StringLookup.GetString(51002));
    }

    /// <summary>
    /// Loads a private key for the group the server selected and registers it in the RecordStore,
    /// where DeriveHandshakeState later finds it by group. The result orders the cookie first (if
    /// any), then a KeyShare with one entry for that group, then the ClientHello extensions that
    /// IsRetainedExtension keeps.
    /// </summary>
    private IEnumerable<TlsExtension> BuildRetryExtensions(ClientHelloMessage clientHello, Option<CookieExtension> cookie,
        KeyShareHelloRetryRequestExtension retry)
    {
        ExtensionType2 group = retry.SelectedGroup;
        RecordStore store = SingleMessageOfType<RecordStore>().GetValue();
        PrivateKeyHandle key = _keySource.LoadPrivateKey(group);
        store.Add(new KeyContext(key, group));
        IEnumerable<TlsExtension> kept = clientHello.Extensions.Where(e => IsRetainedExtension(e));
        IEnumerable<TlsExtension> extensions = SequenceExtensions.Prepend<TlsExtension>(kept,
            new KeyShareExtension(new KeyShareEntry[] { new KeyShareEntry(retry.SelectedGroup, key.KeyBytes) }));
        return cookie.Match<IEnumerable<TlsExtension>>(
            c => SequenceExtensions.Prepend<TlsExtension>(extensions, c),
            () => extensions);
    }

    /// <summary>
    /// Drops extensions whose numeric type is 51, EarlyData and PreSharedKey;
    /// CreateRetryClientHello appends a new PreSharedKey extension when compatible tickets remain.
    /// </summary>
    private static bool IsRetainedExtension(TlsExtension extension)
    {
        if ((ushort)extension.ExtensionType == 51)
        {
            return false;
        }
        if (extension.ExtensionType == ExtensionType.EarlyData)
        {
            return false;
        }
        return extension.ExtensionType != ExtensionType.PreSharedKey;
    }

    /// <summary>
    /// No cookie gives None, one gives Some, and more than one is an IllegalParameter error.
    /// </summary>
    private static Tls13Result<Option<CookieExtension>> GetCookie(ServerHelloMessage message)
    {
        IEnumerable<TlsExtension> cookies = message.GetExtensions(ExtensionType.Cookie);
        if (cookies.Count() > 1)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(51108));
        }
        TlsExtension cookie = cookies.SingleOrDefault();
        Option<CookieExtension> result;
        if (cookie == null)
        {
            result = OptionBase.None<CookieExtension>();
        }
        else
        {
            result = OptionBase.Some<CookieExtension>(cookie.GetValue<CookieExtension>());
        }
        return result;
    }

    /// <summary>
    /// Fails when the client already offered a share for the group the server now requests.
    /// </summary>
    private static Tls13Result<UnitValue> ValidateKeyShareEntries(KeyShareHelloRetryRequestExtension retry, TlsExtension keyShareExtension)
    {
        KeyShareExtension keyShare = keyShareExtension.GetValue<KeyShareExtension>();
        if (keyShare.Entries.Any(entry => entry.Group.Equals(retry.SelectedGroup)))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(49197));
        }
        return UnitValue.Instance;
    }

    /// <summary>
    /// Requires exactly one KeyShare extension and reads it in its retry-request form;
    /// ValidateSelectedGroup also uses it on the recorded retry request.
    /// </summary>
    private static Tls13Result<KeyShareHelloRetryRequestExtension> GetHelloRetryKeyShare(ServerHelloMessage message)
    {
        IEnumerable<TlsExtension> keyShares = message.GetExtensions(ExtensionType.KeyShare);
        if (keyShares.Count() != 1)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(49523));
        }
        return keyShares.First().GetValue<KeyShareHelloRetryRequestExtension>();
    }

    /// <summary>
    /// The group a retry request selects must appear in the client's SupportedGroups list.
    /// </summary>
    private static Tls13Result<UnitValue> ValidateSelectedGroupSupported(KeyShareHelloRetryRequestExtension retry, SupportedGroupsExtension groups)
    {
        if (!groups.NamedGroups.Any(g => g.Equals(retry.SelectedGroup)))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(49659));
        }
        return UnitValue.Instance;
    }

    private Tls13Result<HandshakeWriter> PrepareWriter(SignatureScheme cipherSuite)
    {
        HandshakeWriter writer = _hashResolver.CreateWriter(cipherSuite);
        return MonadExtensions.Wrap(writer);
    }

    /// <summary>
    /// Stores the writer in the inherited Records option for the later cipher state steps.
    /// </summary>
    private Tls13Result<UnitValue> StoreWriter(HandshakeWriter writer)
    {
        Records = OptionBase.Some<HandshakeWriter>(writer);
        return UnitValue.Instance;
    }

    private Tls13Result<UnitValue> ValidateKeyShare(Option<KeyShareServerHelloExtension> keyShare, SupportedGroupsExtension groups)
    {
        // SingleOrDefault throws if more than one retry request was recorded.
        // ProcessHelloRetryRequest limits processing to one through ValidateSingleServerHello.
        ServerHelloMessage retryRequest = MessagesOfType<ServerHelloMessage>().SingleOrDefault(m => m.IsRetryRequest);
        // Missing a key share is allowed only if no retry request was processed; that case uses
        // the same error text as a group mismatch.
        return keyShare.Match<Tls13Result<UnitValue>>(
            share => ValidateSelectedGroup(share, groups, retryRequest),
            () =>
            {
                if (retryRequest != null)
                {
                    return Tls13Error.IllegalParameter(StringLookup.GetString(51408));
                }
                return UnitValue.Instance;
            });
    }

    /// <summary>
    /// The server's group must be one the client supports, and if a retry request happened it must
    /// equal that request's SelectedGroup. For example, after a retry selecting one group, a
    /// ServerHello share for any other group fails even if the client supports it.
    /// </summary>
    private static Tls13Result<UnitValue> ValidateSelectedGroup(KeyShareServerHelloExtension share, SupportedGroupsExtension groups,
        ServerHelloMessage retryRequest)
    {
        ExtensionType2 group = share.KeyShare.Group;
        if (!groups.NamedGroups.Any(g => g.Equals(group)))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(53167));
        }
        if (retryRequest == null)
        {
            return UnitValue.Instance;
        }
        return MonadExtensions.FlatMap<KeyShareHelloRetryRequestExtension, UnitValue>(GetHelloRetryKeyShare(retryRequest), retry =>
        {
            if (group != retry.SelectedGroup)
            {
                return Tls13Error.IllegalParameter(StringLookup.GetString(51408));
            }
            return UnitValue.Instance;
        });
    }

    /// <summary>
    /// With a key share, the KeyContext stored for its group supplies the algorithm and
    /// disposables, but the key exchange bytes come from the server's share; without one both group
    /// and signer stay empty. The result is stored in Content as well as returned.
    /// </summary>
    private Tls13Result<CipherState> DeriveHandshakeState(CipherState state, Option<KeyShareServerHelloExtension> keyShare, SignatureScheme cipherSuite)
    {
        RecordStore store = SingleMessageOfType<RecordStore>().GetValue();
        try
        {
            ExtensionType2? group = null;
            Option<PrivateKeyHandle> signer = Option<PrivateKeyHandle>.Empty;
            keyShare.Switch(share =>
            {
                group = share.KeyShare.Group;
                KeyContext context = store.Find(group.Value);
                signer = new PrivateKeyHandle(context.Handle.Algorithm, context.Handle.Disposables, share.KeyShare.KeyExchange);
            }, () => { });
            CipherState result = _keyProvider.DeriveHandshakeState(state, Records.GetValue(), signer, group, cipherSuite);
            Content = result;
            return result;
        }
        finally
        {
            // ReleaseAll runs whether derivation succeeds or throws, so keys registered for this
            // handshake are released.
            store.ReleaseAll();
        }
    }

    /// <summary>
    /// A selected ticket supplies its stored cipher state; otherwise the initial state is created
    /// from input key material whose length is writer.HashLength, e.g. 48 bytes when HashLength is
    /// 48.
    /// </summary>
    private Tls13Result<CipherState> ComputeCipherState(PreSharedKeyState state)
    {
        HandshakeWriter writer = Records.GetValue();
        CipherState result = state.Ticket.Match<CipherState>(
            ticket => ticket.Ticket,
            () => _keyProvider.CreateInitialState(Kind, new InputKeyMaterial((Segment<byte>)new byte[(int)writer.HashLength]), writer));
        Content = result;
        return Content.GetValue();
    }

    /// <summary>
    /// A PreSharedKey extension in the ServerHello is accepted only when the ClientHello
    /// IsModified; otherwise the result is UnsupportedExtension.
    /// </summary>
    private Tls13Result<PreSharedKeyState> ResolvePskState(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        IEnumerable<TlsExtension> keyShares = serverHello.GetExtensions(ExtensionType.KeyShare);
        IEnumerable<TlsExtension> preSharedKeys = serverHello.GetExtensions(ExtensionType.PreSharedKey);
        bool hasPreSharedKey = preSharedKeys.Any();
        if (!clientHello.IsModified && hasPreSharedKey)
        {
            return Tls13Error.UnsupportedExtension(StringLookup.GetString(49688));
        }

        Option<IssuedTicket> ticket = Option<IssuedTicket>.Empty;
        if (hasPreSharedKey)
        {
            if (preSharedKeys.Count() != 1)
            {
                return Tls13Error.IllegalParameter(StringLookup.GetString(49894));
            }
            PreSharedKeyExtension preSharedKey = preSharedKeys.First().GetValue<PreSharedKeyExtension>();
            // SelectedIndex indexes Attachments directly: with two attachments, indexes 0 and 1
            // are valid and 2 is rejected.
            ushort index = preSharedKey.SelectedIndex;
            if (index >= Enumerable.Count(Attachments))
            {
                return Tls13Error.IllegalParameter(StringLookup.GetString(50030));
            }
            IssuedTicket issued = Attachments[index];
            // The chosen session is consumed here, before the mode, ticket hash and key share
            // checks that run afterwards.
            issued.Session.Consume();
            ticket = issued;
        }

        Option<KeyShareServerHelloExtension> keyShare = Option<KeyShareServerHelloExtension>.Empty;
        // Without a PSK a key share is required; with a PSK it is optional, but if any key share
        // extensions are present there must be exactly one.
        if (!hasPreSharedKey || keyShares.Any())
        {
            if (keyShares.Count() != 1)
            {
                return Tls13Error.IllegalParameter(StringLookup.GetString(50117));
            }
            keyShare = keyShares.First().GetValue<KeyShareServerHelloExtension>();
        }

        // The setters turn a null option into Empty, and both members are set before the state is
        // returned.
        PreSharedKeyState state = new PreSharedKeyState();
        state.KeyShare = keyShare;
        state.Ticket = ticket;
        return new Tls13Result<PreSharedKeyState>(state);
    }

    private static Tls13Result<UnitValue> ValidateCompression(ServerHelloMessage message)
    {
        // Only a compression method of 0 is accepted.
        if (message.CompressionMethod != 0)
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(52305));
        }
        return UnitValue.Instance;
    }

    private static Tls13Result<SignatureScheme> ValidateCipherSuite(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        Segment<ushort> cipherSuites = clientHello.CipherSuites;
        // The server's cipher suite must be one the client offered; the ushort is then cast to
        // SignatureScheme for later steps.
        if (!cipherSuites.Contains(serverHello.CipherSuite))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(52442));
        }
        return (SignatureScheme)serverHello.CipherSuite;
    }

    /// <summary>
    /// The ServerHello must not carry an ApplicationLayerProtocolNegotiation extension.
    /// </summary>
    private static Tls13Result<UnitValue> ValidateNoAlpn(ServerHelloMessage message)
    {
        if (message.HasExtension(ExtensionType.ApplicationLayerProtocolNegotiation))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(52557));
        }
        return UnitValue.Instance;
    }

    private static Tls13Result<UnitValue> ValidateSessionId(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        Segment<byte> sessionIdEcho = serverHello.SessionId;
        // Lengths are compared first so the constant-time comparison always covers two ranges of
        // clientHello.SessionId.Count bytes.
        if (sessionIdEcho.Count != clientHello.SessionId.Count
            || !ByteArrayUtilities.RangeEqualsConstantTime(serverHello.SessionId.ToArray(), 0, clientHello.SessionId.ToArray(), 0, clientHello.SessionId.Count))
        {
            return Tls13Error.IllegalParameter(StringLookup.GetString(52674));
        }
        return UnitValue.Instance;
    }

    /// <summary>
    /// When a ticket was chosen, its Algorithm must equal the hash algorithm of the negotiated
    /// cipher suite; with no ticket the check passes.
    /// </summary>
    private Tls13Result<UnitValue> ValidateTicketHash(Option<IssuedTicket> tickets, SignatureScheme cipherSuite)
    {
        return tickets.Match<Tls13Result<UnitValue>>(
            ticket =>
            {
                HashingAlgorithmId algorithm = _hashResolver.GetHashAlgorithm(cipherSuite);
                if (ticket.Algorithm == algorithm)
                {
                    return MonadExtensions.Wrap(UnitValue.Instance);
                }
                return Tls13Error.IllegalParameter(StringLookup.GetString(51572));
            },
            () => UnitValue.Instance);
    }

    private Tls13Result<ClientHelloMessage> CreateRetryClientHello(ClientHelloMessage clientHello, ServerHelloMessage retryRequest,
        SignatureScheme cipherSuite, Segment<TlsExtension> extensions)
    {
        HashingAlgorithmId algorithm = _hashResolver.GetHashAlgorithm(cipherSuite);
        // Only tickets matching the selected cipher suite's hash survive. Attachments is cleared
        // and refilled with them in the same order they are offered, so a SelectedIndex returned
        // later by the server matches Attachments in ResolvePskState.
        IssuedTicket[] tickets = Attachments.Where(t => t.Algorithm == algorithm).ToArray();
        Attachments.Clear();
        // With no usable ticket, the retry hello copies the old hello's fields but offers only the
        // one selected cipher suite and carries no PreSharedKey extension.
        if (!tickets.Any())
        {
            return new ClientHelloMessage(clientHello.LegacyVersion, clientHello.Random, clientHello.SessionId,
                (Segment<ushort>)new ushort[] { (ushort)cipherSuite }, clientHello.CompressionMethods, extensions);
        }

        Attachments.AddRange(tickets);
        PreSharedKeyExtension preSharedKey = SignatureRequestFactory.CreateRequestFromItems(tickets.Select(t => t.Session));
        // The PreSharedKey extension is appended after all other extensions and also passed to the
        // constructor.
        extensions = SegmentExtensions.Concat(extensions, (Segment<TlsExtension>)new TlsExtension[] { preSharedKey });
        ClientHelloMessage result = new ClientHelloMessage(clientHello.LegacyVersion, clientHello.Random, clientHello.SessionId,
            (Segment<ushort>)new ushort[] { (ushort)cipherSuite }, clientHello.CompressionMethods, extensions,
            (Option<PreSharedKeyExtension>)preSharedKey);
        result.Binders = Version.Serialize(result);
        // The transcript joins the previous ClientHello body and the retry request body, in that
        // order, and is passed with the tickets and offered identities to build the final request.
        Segment<byte> transcript = SegmentExtensions.Concat<byte>(clientHello.BodyView, retryRequest.BodyView);
        return SignatureRequestFactory.CreateSignatureRequest(result, tickets, preSharedKey.Offer.Identities, transcript, _verifier);
    }

    /// <summary>
    /// Stores the chosen ticket, or an empty option, in the inherited AttachmentQueue.
    /// </summary>
    private Tls13Result<UnitValue> StoreTickets(Option<IssuedTicket> tickets)
    {
        AttachmentQueue = tickets;
        return UnitValue.Instance;
    }

    /// <summary>
    /// Carries the outcome of ResolvePskState: the server's key share, if any, and the ticket
    /// selected by the PSK index, if any.
    /// </summary>
    private class PreSharedKeyState
    {
        private Option<KeyShareServerHelloExtension> _keyShare;
        private Option<IssuedTicket> _ticket;

        public Option<KeyShareServerHelloExtension> KeyShare
        {
            get { return _keyShare; }
            set { _keyShare = value ?? Option<KeyShareServerHelloExtension>.Empty; }
        }

        public Option<IssuedTicket> Ticket
        {
            get { return _ticket; }
            set { _ticket = value ?? Option<IssuedTicket>.Empty; }
        }
    }
}
