using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Provides a thread-safe handshake controller built on a chain of request handlers.
/// </summary>
internal class DataflowHandshakeController : IHandshakeSession, ICertificateChainProvider, ICertificateSource, ITlsCipherProvider, IDisposable, IClosable, IChainedHandler<Tls13Result<HandshakeContext>, UnitValue>, IRequestHandler<Tls13Result<HandshakeContext>>, ITreeItem
{
    /// <summary>
    /// "Could not start handshake. Handshake dataflow node rejected initial message.".
    /// </summary>
    public const string HandshakeStartFailedMessage = "Could not start handshake. Handshake dataflow node rejected initial message.";

    /// <summary>
    /// "Handshake task is not available. Use method StartHandshakeAsync first!".
    /// </summary>
    public const string HandshakeTaskUnavailableMessage = "Handshake task is not available. Use method StartHandshakeAsync first!";

    /// <summary>
    /// "Handshake failed.".
    /// </summary>
    public const string HandshakeFailedMessage = "Handshake failed.";

    private const string DebugFaultLogSource = "DataflowHandshakeController";

    /// <summary>
    /// One shared, already-completed task stands for "no chain yet", so every new instance starts
    /// with an empty chain result without allocating a task.
    /// </summary>
    private static readonly Task<Option<CertificateChain>> NoCertificateChainTask = CompletedTasks.FromResult<Option<CertificateChain>>(Option<CertificateChain>.Empty);

    private readonly AtomicReference<TaskCompleter<object>> handshakeCompleter;

    private readonly AtomicFlag enabledFlag;

    private readonly AtomicFlag stopFlag;

    /// <summary>
    /// Connection node.
    /// </summary>
    private readonly IRequestHandler<Tls13Result<HandshakeMessage2>> connectionNode;

    /// <summary>
    /// Handler processing the handshake messages.
    /// </summary>
    private readonly FaultTolerantHandler<Tls13Result<HandshakeContext>> handshakeHandler;

    /// <summary>
    /// Parent stream.
    /// </summary>
    private readonly IAsyncStream stream;

    /// <summary>
    /// A flag indicating that the class has been disposed.
    /// </summary>
    private volatile bool disposed;

    /// <summary>
    /// The current handshake state.
    /// </summary>
    private EntryKind protocolState;

    /// <summary>
    /// Countdown of processed messages before an update request is written to the stream.
    /// </summary>
    private int? rekeyCounter;

    /// <summary>
    /// A certificate chain received during handshake.
    /// </summary>
    private Task<Option<CertificateChain>> certificateChainTask;

    /// <summary>
    /// Session tickets received during handshake.
    /// </summary>
    private readonly SynchronizedList<SessionTicket> sessionTickets;

    /// <summary>
    /// A cipher received during handshake.
    /// </summary>
    private Option<TlsCipher> cipher;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataflowHandshakeController"/> class.
    /// </summary>
    /// <param name="parent">
    /// A parent stream.
    /// </param>
    /// <param name="connectionNode">
    /// A connection node.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="parent"/> is null.
    /// If <paramref name="connectionNode"/> is null.
    /// </exception>
    public DataflowHandshakeController(IAsyncStream parent, IRequestHandler<Tls13Result<HandshakeMessage2>> connectionNode)
    {
        if (parent == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(61235));
        }

        if (connectionNode == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(61216));
        }

        this.stream = parent;
        this.connectionNode = connectionNode;
        this.enabledFlag = new AtomicFlag();
        // The flag is set before the fault-tolerant handler is built around it. RunHandshakeAsync
        // clears it again during shutdown.
        this.enabledFlag.TrySet();

        // ProcessMessageAsync runs under the Sequential mode of this handler. The fields it
        // updates (state, counter, chain task, cipher) have no locks of their own.
        TaskHandler<Tls13Result<HandshakeContext>> handler = new TaskHandler<Tls13Result<HandshakeContext>>(
            this.ProcessMessageAsync,
            Mode3.Sequential)
        {
            Name = StringLookup.GetString(61387),
        };
        // Both fault callbacks feed the failure back into the same handler as an internal-error
        // message. The failure then reaches HandleErrorAsync like any other error result.
        this.handshakeHandler = HandlerExtensions.CreateFaultTolerant<Tls13Result<HandshakeContext>>(handler, () => this.FaultAsync(Option<Exception>.Empty), ex => this.FaultAsync((Option<Exception>)ex), this.enabledFlag);

        this.protocolState = EntryKind.None;
        this.handshakeCompleter = new AtomicReference<TaskCompleter<object>>();
        this.disposed = false;
        this.stopFlag = new AtomicFlag();
        this.rekeyCounter = null;
        this.certificateChainTask = NoCertificateChainTask;
        this.sessionTickets = new SynchronizedList<SessionTicket>();
        this.cipher = OptionBase.None<TlsCipher>();
    }

    /// <summary>
    /// Gets the current handshake state.
    /// </summary>
    public virtual Task<EntryKind> GetSessionAsync()
    {
        this.ThrowIfDisposed();
        return TaskExtensions2.ToTask(this.protocolState);
    }

    /// <summary>
    /// Starts the handshake, or gets the task of the handshake already started.
    /// </summary>
    /// <returns>
    /// A task representing the handshake.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="handshakeContext"/> is null.
    /// </exception>
    public virtual Task SendAsync(HandshakeState handshakeContext)
    {
        this.ThrowIfDisposed();

        if (handshakeContext == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(61423));
        }

        // Fast path: once a completer exists, every caller shares its task and no second handshake
        // starts.
        TaskCompleter<object> completer = this.handshakeCompleter.Value;
        if (completer != null)
        {
            return completer.Task;
        }

        // TryUpdate installs the completer only while the slot is still null. Only the caller that
        // wins this race sends the initial message.
        if (this.handshakeCompleter.TryUpdate(new TaskCompleter<object>(), (l, r) => l == null))
        {
            return this.BeginHandshakeAsync(handshakeContext);
        }

        // A caller that loses the race returns the winner's task instead of starting its own
        // handshake.
        return this.handshakeCompleter.Value.Task;
    }

    /// <summary>
    /// Gets a task that will get a certificate chain received during handshake.
    /// </summary>
    /// <returns>
    /// A task which will return a received certificate chain
    /// if it was received during handshake.
    /// </returns>
    public Task<Option<CertificateChain>> GetCertificateChainAsync2()
    {
        this.ThrowIfDisposed();
        return this.certificateChainTask;
    }

    public Task<Option<TlsCipher>> GetTlsCipherAsync()
    {
        this.ThrowIfDisposed();
        return TaskExtensions2.ToTask(this.cipher);
    }

    /// <summary>
    /// Starts the handshake handler.
    /// </summary>
    public virtual void Start()
    {
        this.ThrowIfDisposed();
        this.handshakeHandler.Start();
    }

    /// <summary>
    /// Completes the handshake handler.
    /// </summary>
    public virtual void Complete()
    {
        this.ThrowIfDisposed();

        try
        {
            // A handshake still pending is faulted first, so awaiters of the handshake task are
            // released even though no more messages will arrive.
            this.FailHandshake(null);

            // The stop flag is shared with Fail. Only the first of Complete or Fail reaches the
            // handler, and later calls do nothing.
            if (this.stopFlag.TrySet())
            {
                this.handshakeHandler.Complete();
            }
        }
        catch (Exception ex)
        {
            this.FailHandshake(ex);
        }
    }

    /// <summary>
    /// Faults the handshake handler.
    /// </summary>
    /// <param name="ex">An exception that caused the fault.</param>
    public virtual void Fail(Exception ex)
    {
        this.ThrowIfDisposed();

        try
        {
            if (this.stopFlag.TrySet())
            {
                this.handshakeHandler.Fail(ex);
            }
        }
        catch (Exception ex2)
        {
            this.FailHandshake(ex2);
        }
    }

    /// <summary>
    /// Passes a message to the handshake handler.
    /// </summary>
    /// <param name="response">A message from the source.</param>
    /// <param name="request">A request context.</param>
    /// <returns>A <see cref="Task"/> that represents the completion of the asynchronous operation.</returns>
    public virtual Task ProcessAsync(Tls13Result<HandshakeContext> response, IExecutionContext request)
    {
        this.ThrowIfDisposed();
        return this.handshakeHandler.ProcessAsync(response, request);
    }

    /// <summary>
    /// Passes a message to the handshake handler.
    /// </summary>
    /// <param name="response">A message from the source.</param>
    /// <param name="request">A request context.</param>
    public void Process(Tls13Result<HandshakeContext> response, IExecutionContext request)
    {
        this.ThrowIfDisposed();
        this.handshakeHandler.Process(response, request);
    }

    /// <summary>
    /// Tries to pass a message to the handshake handler.
    /// </summary>
    /// <param name="response">A message from the source.</param>
    /// <param name="request">A request context.</param>
    /// <returns>True if the message was accepted; otherwise false.</returns>
    public virtual bool TryProcess(Tls13Result<HandshakeContext> response, IExecutionContext request)
    {
        this.ThrowIfDisposed();
        return this.handshakeHandler.TryProcess(response, request);
    }

    /// <summary>
    /// Shuts the controller down.
    /// </summary>
    /// <returns>
    /// An <see cref="Task"/> representing the asynchronous operation.
    /// </returns>
    public async Task CloseAsync()
    {
        await TaskExtensions2.ConfigureAwait(this.RunHandshakeAsync(), false);
    }

    public void LinkTo(IRequestHandler<UnitValue> connectWrapper)
    {
        this.ThrowIfDisposed();
    }

    /// <summary>
    /// Fully cancels all activity and frees all allocated resources.
    /// </summary>
    public void Dispose()
    {
        // This blocks the calling thread until the handler has drained.
        this.CloseAsync().Wait();
    }

    /// <summary>
    /// Gets or sets the name of the handshake handler.
    /// </summary>
    public string Name
    {
        get
        {
            this.ThrowIfDisposed();
            return this.handshakeHandler.Name;
        }

        set
        {
            this.ThrowIfDisposed();
            this.handshakeHandler.Name = value;
        }
    }

    /// <summary>
    /// Gets the handshake task.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// If the handshake has not been started.
    /// </exception>
    public Task HandshakeTask
    {
        get
        {
            this.ThrowIfDisposed();

            TaskCompleter<object> completer = this.handshakeCompleter.Value;
            if (completer != null)
            {
                return completer.Task;
            }
            else
            {
                throw new InvalidOperationException(StringLookup.GetString(61341));
            }
        }
    }

    /// <summary>
    /// Gets a completion task.
    /// </summary>
    public Task Completion
    {
        get
        {
            this.ThrowIfDisposed();
            return this.handshakeHandler.Completion2;
        }
    }

    /// <summary>
    /// Gets linked items.
    /// </summary>
    public IEnumerable<ITreeItem> Children
    {
        get
        {
            this.ThrowIfDisposed();
            return System.Linq.Enumerable.Empty<ITreeItem>();
        }
    }

    public Task<Segment<SessionTicket>> GetServerCertificatesAsync()
    {
        this.ThrowIfDisposed();
        // ToArray takes a snapshot, so the returned slice does not change when tickets are added
        // or cleared later.
        return TaskExtensions2.ToTask(ArrayExtensions.AsSlice(this.sessionTickets.ToArray()));
    }

    public override string ToString()
    {
        this.ThrowIfDisposed();
        return StringUtilities.Format(StringLookup.GetString(59478), new object[] { this.Name, this.handshakeHandler });
    }

    /// <summary>
    /// Throws when the object has been disposed.
    /// </summary>
    protected virtual void ThrowIfDisposed()
    {
        if (this.disposed)
        {
            ExceptionHelpers.ThrowDisposed(this.GetType());
        }
    }

    /// <summary>
    /// Completes the handshake handler, waits for it to finish and releases the collected data.
    /// </summary>
    /// <returns>
    /// An <see cref="Task"/> representing the asynchronous operation.
    /// </returns>
    protected virtual async Task RunHandshakeAsync()
    {
        // The order matters. Complete must run while disposed is still false, otherwise
        // ThrowIfDisposed would stop it. Clearing the enabled flag then stops further fault
        // callbacks. Errors from the final wait are swallowed, so tickets are always cleared and
        // the object is always marked disposed.
        DelegateExtensions.InvokeSafely(this.Complete);
        this.enabledFlag.TryClear();
        await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(this.handshakeHandler.ExecuteAsync), false);
        this.sessionTickets.Clear();
        this.disposed = true;
    }

    private async Task FaultAsync(Option<Exception> fault)
    {
        await TaskExtensions2.ConfigureAwait(this.handshakeHandler.ProcessAsync((Tls13Result<HandshakeContext>)Tls13Error.InternalErrorFrom(fault), EmptyTransferContext.Empty), false);
    }

    private async Task BeginHandshakeAsync(HandshakeState handshakeContext)
    {
        IExecutionContext request = await TaskExtensions2.ConfigureAwait2(this.stream.RunPipelineAsync(), false);
        Tls13Result<HandshakeMessage2> message = MonadExtensions.Wrap<HandshakeMessage2>(new RecordStore(handshakeContext));
        // If the connection node rejects the initial message, this throws before any processing is
        // awaited. The installed completer is faulted first, so later callers are released too.
        if (!this.connectionNode.TryProcess(message, request))
        {
            Tls13Exception startException = new Tls13Exception(StringLookup.GetString(59411));
            this.FailHandshake(startException);
            throw startException;
        }

        try
        {
            await TaskExtensions2.ConfigureAwait(this.connectionNode.ProcessAsync(message, request), false);
        }
        catch (Exception ex)
        {
            this.FailHandshake(ex);
        }

        // The returned task finishes only when the completer is resolved by a terminal handshake
        // state or by a failure.
        await TaskExtensions2.ConfigureAwait2(this.handshakeCompleter.Value.Task, false);
    }

    private async Task ProcessMessageAsync(Tls13Result<HandshakeContext> message, IExecutionContext request)
    {
        try
        {
            this.ThrowIfDisposed();

            // Messages that arrive before SendAsync installs a completer are dropped.
            if (this.handshakeCompleter.Value == null)
            {
                return;
            }

            // Once the handshake has finished, each message is used only to collect session
            // tickets. Errors arriving at that point are ignored.
            if (this.handshakeCompleter.Value.Task.IsCompleted)
            {
                await TaskExtensions2.ConfigureAwait(this.CollectSessionTicketsAsync(message), false);
            }
            else
            {
                await TaskExtensions2.ConfigureAwait(
                    message.Match<Task>(
                        error => this.HandleErrorAsync(error, request.RetryPolicy),
                        context => this.HandleHandshakeMessageAsync(context, request)),
                    false);
            }
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogException(request.Parent, Rebex.LogLevel.Error, StringLookup.GetString(28292), StringLookup.GetString(59590), ex);
            this.FailHandshake(ex);
        }
    }

    /// <summary>
    /// Collects the session tickets of a message received after the handshake.
    /// </summary>
    private Task CollectSessionTicketsAsync(Tls13Result<HandshakeContext> message)
    {
        message.Switch(error => { }, this.CollectSessionTickets);
        return CompletedTasks.Completed;
    }

    private async Task HandleHandshakeMessageAsync(HandshakeContext context, IExecutionContext request)
    {
        try
        {
            EntryKind newState = context.ContentType;
            await TaskExtensions2.ConfigureAwait(this.UpdateCertificateChainAsync(context), false);
            await TaskExtensions2.ConfigureAwait(this.UpdateCipherAsync(context), false);
            // The state is assigned only after the chain and cipher updates. When
            // UpdateHandshakeState resolves the completer, those values are already recorded.
            this.protocolState = newState;
            this.UpdateHandshakeState();

            // HandshakeTask cannot throw here, because ProcessMessageAsync returns early when no
            // completer exists.
            if (this.HandshakeTask.IsCompleted)
            {
                await TaskExtensions2.ConfigureAwait(this.CollectSessionTicketsAsync((Tls13Result<HandshakeContext>)context), false);
            }
            else if (this.ShouldSendUpdate(request))
            {
                await TaskExtensions2.ConfigureAwait2(((IAsyncWriter)this.stream).WriteAsync(SendRequest.KeyUpdate), false);
            }
        }
        catch (Exception ex)
        {
            this.FailHandshake(ex);
        }
    }

    private Task UpdateCipherAsync(HandshakeContext context)
    {
        if (context.Ciphers.IsSome)
        {
            this.cipher = context.Ciphers;
        }

        return CompletedTasks.Completed;
    }

    private async Task UpdateCertificateChainAsync(HandshakeContext context)
    {
        Option<CertificateChain> chain = context.CertificateChains;
        if (chain.IsNone)
        {
            return;
        }

        await TaskExtensions2.ConfigureAwait2(this.certificateChainTask, false);
        this.certificateChainTask = CompletedTasks.FromResult<Option<CertificateChain>>(chain);
    }

    /// <summary>
    /// The countdown starts at RetryPolicy.Attempt and is reset to null after firing, so the next
    /// message reads Attempt again. For example, Attempt 3 gives true on every third message: 2, 1,
    /// then 0.
    /// </summary>
    private bool ShouldSendUpdate(IExecutionContext request)
    {
        if (this.rekeyCounter == null)
        {
            this.rekeyCounter = new int?(request.RetryPolicy.Attempt);
        }

        this.rekeyCounter--;

        // If Attempt is 0 or less, the counter starts at or below zero after the decrement and
        // never reaches exactly 0. In that case no update is ever requested.
        if (this.rekeyCounter != 0)
        {
            return false;
        }

        this.rekeyCounter = null;
        return true;
    }

    private void UpdateHandshakeState()
    {
        // Only the four terminal states touch the completer. All other states leave the handshake
        // pending.
        switch (this.protocolState)
        {
            case EntryKind.HandshakeCompleted:
            case EntryKind.ResumptionCompleted:
                // TrySetResult has no effect if the task was already faulted or completed.
                this.handshakeCompleter.Value.TrySetResult(null);
                return;
            case EntryKind.HandshakeFailed:
            case EntryKind.ResumptionFailed:
                this.FailHandshake(null);
                return;
            default:
                return;
        }
    }

    private async Task HandleErrorAsync(Tls13Error error, IRetryPolicy retryPolicy)
    {
        try
        {
            if (FaultHandling.HasQdFailure(error))
            {
                // The outcome is awaited with its exceptions turned into a default value, so a
                // failure there cannot replace the handshake error reported below.
                await TaskExtensions2.ConfigureAwait2(DelegateExtensions.CatchAsyncDefault<int>(() => retryPolicy.Completion), false);
            }

            // An exception carried by the error takes precedence. Otherwise the alert text is
            // used, or a fixed message when there is no alert.
            Exception exception = error.Exception.ValueOr(
                new AlertException(error.Alert.Match<string>(alert => alert.ToString(), () => StringLookup.GetString(59493))));
            this.FailHandshake(exception);
        }
        catch (Exception ex)
        {
            this.FailHandshake(ex);
        }
    }

    private void FailHandshake(Exception ex)
    {
        var completer = this.handshakeCompleter.Value;

        // Failing has no effect before the handshake is started or after it has finished, so
        // callers can invoke this on any path without checking first.
        if (completer == null
            || completer.Task.IsCompleted)
        {
            return;
        }

        if (ex != null)
        {
            ExceptionHelpers.RethrowUnwrapped(StringLookup.GetString(59468), ex);
        }

        // With a null cause, this wraps nothing and the handshake task is faulted with a plain
        // handshake failure.
        var failure = new Tls13Exception(StringLookup.GetString(59493), ex);
        this.handshakeCompleter.Value.TrySetException(failure);
    }

    private void CollectSessionTickets(HandshakeContext context)
    {
        // Only messages whose extensions hold a ticket add to the list. Empty extensions are
        // ignored.
        context.Extensions.Switch(
            session =>
            {
                this.sessionTickets.Add(session);
            },

            () =>
            {
            });
    }
}
