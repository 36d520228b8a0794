/*
 * Wraps an existing connection in a TLS 1.3 client session. The constructor checks its arguments
 * and gets a reader, writer and handshake from the record processor. All data calls then wait for
 * the handshake task before going to the reader or writer. Certificate, cipher and session queries
 * go to the handshake object. Closing runs in a fixed order: the reader side, then the processor's
 * services, then the underlying connection. Each close step swallows its own failure so the later
 * steps still run.
 */
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class TlsClientSession : IAsyncConnection, IConnection, IAsyncReader, ICertificateSource, IAsyncWriter, IAsyncSource, IFlushable, IClosable, HandledSocket, IStreamProvider, ICertificateChainProvider, ITlsCipherProvider, System.IDisposable
{
    /// <summary>
    /// Shared by every instance; NextId increments it so each session gets its own number.
    /// </summary>
    private static int instanceCounter;
    private readonly IRecordProcessor recordProcessor;
    private readonly Tls13Configuration tlsConfiguration;
    private readonly int sessionId;
    private readonly ILogSink log;
    private readonly IConnection innerConnection;
    private readonly System.Threading.Tasks.Task<IConnection> connectTask;
    /// <summary>
    /// Wrapped by DelegateExtensions.MemoizeOnce. The writer lookup below is a plain delegate, so
    /// it is evaluated again on each call.
    /// </summary>
    private readonly System.Func<Option<IStreamProvider>> connectionStreamProvider;
    private readonly System.Func<Option<IStreamProvider>> writerStreamProvider;
    /// <summary>
    /// Set only in CloseAsync's finally block. While closing is in progress, nested calls that
    /// check it still succeed.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Along with reader and writer, this is assigned only by Initialize. Every member that uses
    /// them relies on the constructor having run Initialize.
    /// </summary>
    private IHandshakeSession handshake;
    private IAsyncWriter writer;
    private IAsyncReader reader;
    private ServiceHost services;
    public TlsClientSession(IConnection connection, IRecordProcessor processor, Tls13Configuration profile)
        : this(connection, processor, NullLogger.Instance, profile)
    {
    }
    /// <summary>
    /// The logger may be null and then becomes NullLogger.Instance. The connection, processor and
    /// profile must be non-null, or ArgumentNullException is thrown.
    /// </summary>
    public TlsClientSession(IConnection connection, IRecordProcessor processor, ILogSink logger, Tls13Configuration profile)
    {
        if (connection == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(56925));
        }
        if (processor == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(56914));
        }
        if (profile == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(60124));
        }
        // The profile must list NamedGroup.Tls13 among its SupportedVersions, or ArgumentException
        // is thrown before any state is assigned.
        if (!profile.SupportedVersions.Any((NamedGroup version) => version == NamedGroup.Tls13))
        {
            throw new System.ArgumentException(StringLookup.GetString(56952), StringLookup.GetString(60124));
        }
        // The id, fields and logger must be assigned before Initialize. Initialize reads the Id
        // property and passes tlsConfiguration and log to the record processor.
        sessionId = NextId();
        innerConnection = connection;
        recordProcessor = processor;
        tlsConfiguration = profile;
        connectTask = TaskExtensions2.ToTask<IConnection>(connection);
        log = logger ?? NullLogger.Instance;
        // The inner-connection lookup is memoized because innerConnection is readonly. The writer
        // lookup is rebuilt on each call.
        System.Func<Option<IStreamProvider>> func = new System.Func<Option<IStreamProvider>>(GetConnectionStreamProvider);
        connectionStreamProvider = DelegateExtensions.MemoizeOnce(func);
        writerStreamProvider = new System.Func<Option<IStreamProvider>>(GetWriterStreamProvider);
        Initialize(connection);
        disposed = false;
    }
    public virtual System.Threading.Tasks.Task SendMessageAsync(HandshakeState state)
    {
        ThrowIfDisposed();
        return handshake.SendAsync(state);
    }
    /// <summary>
    /// Like the other data and query methods, the async body is wrapped in a local function. Here
    /// it waits for the handshake task first, so a faulted handshake rethrows before any write is
    /// tried.
    /// </summary>
    public System.Threading.Tasks.Task<int> WriteAsync(SendRequest request)
    {
        return WriteCore();
        async System.Threading.Tasks.Task<int> WriteCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(writer.WriteAsync(request), false);
        }
    }
    public System.Threading.Tasks.Task<int> WriteAsync(SendRequest request, System.TimeSpan timeout)
    {
        return WriteWithTimeoutCore();
        async System.Threading.Tasks.Task<int> WriteWithTimeoutCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(writer.WriteAsync(request, timeout), false);
        }
    }
    /// <summary>
    /// Reads through the writer object cast to IAsyncSource. ReadSegmentAsync, by contrast, reads
    /// through the reader service.
    /// </summary>
    public virtual System.Threading.Tasks.Task<int> ReadSegmentAsync2(System.ArraySegment<byte> buffer)
    {
        return ReadFromWriterCore();
        async System.Threading.Tasks.Task<int> ReadFromWriterCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(((IAsyncSource)writer).ReadSegmentAsync2(buffer), false);
        }
    }
    public virtual System.Threading.Tasks.Task<int> ReadSegmentAsync(System.ArraySegment<byte> buffer)
    {
        return ReadFromReaderCore();
        async System.Threading.Tasks.Task<int> ReadFromReaderCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(reader.ReadSegmentAsync(buffer), false);
        }
    }
    /// <summary>
    /// Closes only the reading side. The reader service closes first, then the underlying
    /// connection's reader. Each step is swallowed, so a failing reader close does not skip the
    /// connection close.
    /// </summary>
    public virtual System.Threading.Tasks.Task CloseAsync2()
    {
        return CloseReaderCore();
        async System.Threading.Tasks.Task CloseReaderCore()
        {
            ThrowIfDisposed();
            log.Write(LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(56886));
            await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(reader.CloseAsync2)), false);
            await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(CloseConnectionReaderAsync)), false);
        }
    }
    public virtual void Dispose()
    {
        CloseAsync().Wait();
    }
    /// <summary>
    /// Safe to call twice, because a second call returns early. The catch logs anything that
    /// escapes the swallowed steps, and the finally marks the session disposed even then.
    /// </summary>
    public virtual async System.Threading.Tasks.Task CloseAsync()
    {
        try
        {
            if (disposed)
            {
                return;
            }
            // Order matters: reader side, then the processor's services, then the whole underlying
            // connection. The services are closed before the connection they sit on.
            await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(CloseAsync2)), false);
            await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(services.CloseAsync)), false);
            await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(CloseConnectionAsync)), false);
        }
        catch (System.Exception ex)
        {
            LoggerExtensions.LogFormat(log, LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(57075), new object[] { ex });
        }
        finally
        {
            disposed = true;
        }
    }
    /// <summary>
    /// Reports the buffered byte count from whichever stream provider GetStreamProvider picks for
    /// the current handshake state.
    /// </summary>
    System.Threading.Tasks.Task<int> IStreamProvider.GetBufferedCountAsync()
    {
        return ReadEndCore();
        async System.Threading.Tasks.Task<int> ReadEndCore()
        {
            ThrowIfDisposed();
            return await TaskExtensions2.ConfigureAwait2(GetStreamProvider().GetBufferedCountAsync(), false);
        }
    }
    /// <summary>
    /// Not gated on the handshake, unlike GetServerCertificatesAsync. It returns the handshake's
    /// own task at once.
    /// </summary>
    System.Threading.Tasks.Task<Option<Rebex.Security.Certificates.CertificateChain>> ICertificateChainProvider.GetCertificateChainAsync2()
    {
        ThrowIfDisposed();
        return ((ICertificateChainProvider)handshake).GetCertificateChainAsync2();
    }
    public System.Threading.Tasks.Task<Segment<SessionTicket>> GetServerCertificatesAsync()
    {
        return GetServerCertificatesCore();
        async System.Threading.Tasks.Task<Segment<SessionTicket>> GetServerCertificatesCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(((ICertificateSource)handshake).GetServerCertificatesAsync(), false);
        }
    }
    public System.Threading.Tasks.Task<Option<Rebex.Net.TlsCipher>> GetTlsCipherAsync()
    {
        return GetTlsCipherCore();
        async System.Threading.Tasks.Task<Option<Rebex.Net.TlsCipher>> GetTlsCipherCore()
        {
            ThrowIfDisposed();
            await TaskExtensions2.ConfigureAwait(handshake.HandshakeTask, false);
            return await TaskExtensions2.ConfigureAwait2(((ITlsCipherProvider)handshake).GetTlsCipherAsync(), false);
        }
    }
    public int Id
    {
        get
        {
            ThrowIfDisposed();
            return sessionId;
        }
    }
    public System.Threading.Tasks.Task<IConnection> ConnectTask
    {
        get
        {
            ThrowIfDisposed();
            return connectTask;
        }
    }
    /// <summary>
    /// This is the handshake task, so the session counts as complete once the handshake finishes.
    /// It is not tied to the connection closing.
    /// </summary>
    public System.Threading.Tasks.Task CompletionTask
    {
        get
        {
            ThrowIfDisposed();
            return handshake.HandshakeTask;
        }
    }
    /// <summary>
    /// Each access calls GetSessionAsync on the handshake again rather than returning a cached
    /// task.
    /// </summary>
    public System.Threading.Tasks.Task<EntryKind> SessionInfoTask
    {
        get
        {
            ThrowIfDisposed();
            return handshake.GetSessionAsync();
        }
    }
    /// <summary>
    /// Empty when the inner connection is not a HandledSocket. Select produces a nested option, and
    /// Flatten turns it into one.
    /// </summary>
    Option<ISocket> HandledSocket.SocketObject
    {
        get
        {
            ThrowIfDisposed();
            Option<HandledSocket> socket = AsHandledSocket();
            return OptionExtensions.Flatten(OptionExtensions.Select(socket, (HandledSocket s) => s.SocketObject));
        }
    }
    Option<System.Net.Sockets.Socket> HandledSocket.NativeSocket
    {
        get
        {
            ThrowIfDisposed();
            Option<HandledSocket> socket = AsHandledSocket();
            return OptionExtensions.Flatten(OptionExtensions.Select(socket, (HandledSocket s) => s.NativeSocket));
        }
    }
    /// <summary>
    /// Used by nearly every public member. After CloseAsync completes, these members throw through
    /// ExceptionHelpers.ThrowDisposed with the runtime type.
    /// </summary>
    protected void ThrowIfDisposed()
    {
        if (disposed)
        {
            ExceptionHelpers.ThrowDisposed(GetType());
        }
    }
    /// <summary>
    /// Interlocked.Increment keeps ids distinct across threads. The first session gets 1, and the
    /// counter wraps to int.MinValue after int.MaxValue.
    /// </summary>
    private static int NextId()
    {
        return System.Threading.Interlocked.Increment(ref instanceCounter);
    }
    /// <summary>
    /// The processor returns one ServiceHost. Its primary, secondary and tertiary services become
    /// the reader, writer and handshake. The host is kept so CloseAsync can close it.
    /// </summary>
    private void Initialize(IConnection connection)
    {
        services = recordProcessor.ProcessRecord(connection, Id, log, tlsConfiguration);
        reader = services.PrimaryService;
        writer = services.SecondaryService;
        handshake = services.TertiaryService;
    }
    private Option<HandledSocket> AsHandledSocket()
    {
        HandledSocket obj = innerConnection as HandledSocket;
        if (obj != null)
        {
            return OptionBase.Some(obj);
        }
        return Option<HandledSocket>.Empty;
    }
    /// <summary>
    /// Picks where buffered data lives. While the handshake task is incomplete, it uses the inner
    /// connection's provider. After that, it uses the writer's. If either cast fails, it falls back
    /// to ZeroReadStream.Instance.
    /// </summary>
    private IStreamProvider GetStreamProvider()
    {
        // Goes through the CompletionTask property, so this also throws once the session is
        // disposed.
        if (!CompletionTask.IsCompleted)
        {
            return connectionStreamProvider().ValueOr(ZeroReadStream.Instance);
        }
        return writerStreamProvider().ValueOr(ZeroReadStream.Instance);
    }
    private Option<IStreamProvider> GetConnectionStreamProvider()
    {
        IStreamProvider obj = innerConnection as IStreamProvider;
        if (obj != null)
        {
            return OptionBase.Some(obj);
        }
        return Option<IStreamProvider>.Empty;
    }
    private Option<IStreamProvider> GetWriterStreamProvider()
    {
        IStreamProvider obj = writer as IStreamProvider;
        if (obj != null)
        {
            return OptionBase.Some(obj);
        }
        return Option<IStreamProvider>.Empty;
    }
    /// <summary>
    /// Waits for the connect task so the connection it closes is the one the task produced. The
    /// cast to IAsyncReader assumes that connection supports it.
    /// </summary>
    private async System.Threading.Tasks.Task CloseConnectionReaderAsync()
    {
        log.Write(LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(56928));
        // ConnectTask is read through the property. This works during CloseAsync only because
        // disposed is set after the close steps.
        IConnection connection = await TaskExtensions2.ConfigureAwait2(ConnectTask, false);
        await TaskExtensions2.ConfigureAwait(((IAsyncReader)connection).CloseAsync2(), false);
    }
    /// <summary>
    /// Closes the whole underlying connection via IClosable. CloseAsync runs this last, after the
    /// reader and services are closed.
    /// </summary>
    private async System.Threading.Tasks.Task CloseConnectionAsync()
    {
        log.Write(LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(57048));
        IConnection connection = await TaskExtensions2.ConfigureAwait2(ConnectTask, false);
        await TaskExtensions2.ConfigureAwait(((IClosable)connection).CloseAsync(), false);
    }
}
