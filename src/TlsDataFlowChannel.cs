/*
 * Runs a TLS 1.3-style data channel over three request handlers (_sends, _receives,
 * _notifications) and an internal sequential pipeline that serializes the channel's own work.
 * Public calls wrap their work as a TaskWrapper and post it through ExecuteAsync; callers then
 * await a TaskCompleter that the work or a later result completes. Results from the handlers come
 * back through HandleResultAsync. It removes the operation from _listeners and either routes an
 * error to NotifyListenerAsync or has the message visit this object, which dispatches to one of
 * the HandleAsync overloads. Received application data is queued in _pendingBuffers and copied out
 * by ReadBuffered, and requests that arrive while one EntryCollector is outstanding wait in
 * _queuedSends until DrainQueueAsync replays them. Start, close, stop and dispose state live in
 * _lifecycle, and AwaitPendingAsync runs the ordered teardown.
 */
using System;
using System.Threading.Tasks;

internal partial class TlsDataFlowChannel : IAsyncStream, IConnection, IAsyncReader, IAsyncWriter, IAsyncSource, IFlushable, IDisposable, IClosable, IStreamProvider
{
	private const string SendRejectedMessage = "SendAsync - could not accept input.";

	private const string ReceiveRejectedMessage = "ReceiveAsync - could not accept input.";

	public const string LogPrefix = "TlsDataFlowChannel (1.3): ";

	private const int ResultFailed = -1;

	private const int ResultNone = 0;

	private const int ResultDone = 1;

	/// <summary>
	/// Fault-tolerant wrapper around a sequential handler that calls HandleResultAsync; it is gated
	/// by _runningFlag, and its failures are posted back into it as internal-error results by
	/// HandleFaultAsync.
	/// </summary>
	private readonly FaultTolerantHandler<Tls13Result<IVisitable>> _pipeline;

	/// <summary>
	/// Start handler taken from the pipeline; during disposal it is awaited, with its exceptions
	/// ignored, after the handlers have been completed or failed.
	/// </summary>
	private readonly Func<Task> _starter;

	/// <summary>
	/// Set in the constructor and cleared in AwaitPendingAsync just before the pipeline is run to
	/// completion.
	/// </summary>
	private readonly AtomicFlag _runningFlag;

	/// <summary>
	/// Shared start/close/stop/dispose state; every guard helper (EnsureNotDisposed, BeginShutdown,
	/// BeginOperation, CompleteOperation) consults it.
	/// </summary>
	private readonly ChannelLifecycle _lifecycle;

	private readonly ILogSink _logger;

	private readonly IRequestHandler<object> _notifications;

	/// <summary>
	/// Builds the execution context for an operation from the operation itself, which
	/// HandleResultAsync later reads back from context.RetryPolicy as a TransferOperation.
	/// </summary>
	private readonly Func<IRetryPolicy, IExecutionContext> _contextFactory;

	/// <summary>
	/// Wraps the pipeline's handler through InvokeSafelyAsyncTwo; used when ExecuteAsync cannot
	/// post work and by HandleErrorAsync.
	/// </summary>
	private readonly Func<Tls13Error, IExecutionContext, Task> _errorHandler;

	private readonly Func<Tls13Result<IVisitable>, IExecutionContext, Task> _resultHandler;

	/// <summary>
	/// Received application-data segments in arrival order; ReadBuffered consumes from the front,
	/// and anything left is wiped at disposal.
	/// </summary>
	private readonly System.Collections.Generic.Queue<Segment<byte>> _pendingBuffers;

	private readonly IRequestHandler<Tls13Result<EntryCollector>> _sends;

	/// <summary>
	/// Requests that EnqueueSendAsync saw while _sendInProgress was true; DrainQueueAsync replays
	/// them first-in first-out, and CancelPending cancels their completers.
	/// </summary>
	private readonly System.Collections.Generic.Queue<TransferOptions> _queuedSends;

	/// <summary>
	/// Operations handed to _sends or _receives (or registered by RunPipelineAsync) that have not
	/// yet produced a result; HandleResultAsync removes each one as its result arrives.
	/// </summary>
	private readonly System.Collections.Generic.List<TransferOperation> _listeners;

	private readonly IRequestHandler<Tls13Result<ChunkWriter>> _receives;

	private readonly TimeoutSet _timeouts;

	private readonly int _channelId;

	private readonly string _objectName;

	/// <summary>
	/// Task of the most recently started write; CloseAsync2 waits for it, ignoring its failure,
	/// before sending the closing alert.
	/// </summary>
	private readonly AtomicReference<Task> _lastOperation;

	/// <summary>
	/// Set once SendBufferAsync has submitted an EntryCollector and cleared by DrainQueueAsync;
	/// while set, new EnqueueSendAsync requests are queued instead of submitted.
	/// </summary>
	private bool _sendInProgress;

	/// <summary>
	/// Default cipher state for new operations; SendAsync may replace it after a successful write,
	/// ReplaceTransportsAsync sets it from inside the pipeline, and disposal unwraps and disposes
	/// it.
	/// </summary>
	private Option<CipherState> _transports;

	/// <summary>
	/// Unread remainder of the segment most recently dequeued from _pendingBuffers.
	/// </summary>
	private Segment<byte> _currentBuffer;

	/// <summary>
	/// Whole segment that _currentBuffer is a slice of, kept so it can be wiped once fully read;
	/// e.g. after reading 4 of 10 bytes, _currentBuffer has 6 bytes while this still spans 10.
	/// </summary>
	private Segment<byte> _currentBufferOwner;

	/// <summary>
	/// Incremented atomically by NextSequence, so the first operation gets sequence number 1.
	/// </summary>
	private int _sequence;

	/// <summary>
	/// Passed to the lifecycle checks so that their failures surface as AlertException.
	/// </summary>
	private static readonly Func<Exception, Exception> ExceptionWrapper = AlertException.Wrap;

	/// <summary>
	/// Like every property below, this throws once the lifecycle reports disposal; the value is
	/// pipeline.Limit as captured in the constructor.
	/// </summary>
	public int ChannelId
	{
		get
		{
			EnsureNotDisposed();
			return _channelId;
		}
	}

	public string ChannelName
	{
		get
		{
			EnsureNotDisposed();
			// Returns a fixed lookup string, not a per-instance name.
			return StringLookup.GetString(62747);
		}
	}

	protected ChannelLifecycle Lifecycle
	{
		get
		{
			EnsureNotDisposed();
			return _lifecycle;
		}
	}

	protected IRequestHandler<Tls13Result<IVisitable>> ProcessingPipeline
	{
		get
		{
			EnsureNotDisposed();
			return _pipeline;
		}
	}

	protected IRequestHandler<object> Notifications
	{
		get
		{
			EnsureNotDisposed();
			return _notifications;
		}
	}

	protected Func<IRetryPolicy, IExecutionContext> ResultFactory
	{
		get
		{
			EnsureNotDisposed();
			return _contextFactory;
		}
	}

	protected System.Collections.Generic.Queue<Segment<byte>> PendingBuffers
	{
		get
		{
			EnsureNotDisposed();
			return _pendingBuffers;
		}
	}

	protected IRequestHandler<Tls13Result<EntryCollector>> Sends
	{
		get
		{
			EnsureNotDisposed();
			return _sends;
		}
	}

	protected IRequestHandler<Tls13Result<ChunkWriter>> Receives
	{
		get
		{
			EnsureNotDisposed();
			return _receives;
		}
	}

	protected Func<Task> Starter
	{
		get
		{
			EnsureNotDisposed();
			return _starter;
		}
	}

	protected Option<CipherState> Transports
	{
		get
		{
			EnsureNotDisposed();
			return _transports;
		}
	}

	/// <summary>
	/// Returns the same object as ProcessingPipeline.
	/// </summary>
	public IRequestHandler<Tls13Result<IVisitable>> Pipeline
	{
		get
		{
			EnsureNotDisposed();
			return _pipeline;
		}
	}

	/// <summary>
	/// Pairs a freshly owned CancellationTokenSource with a source linked to it and to a caller
	/// token; operations get the linked token plus the owned source, so cancelling the owned source
	/// cancels the linked token too.
	/// </summary>
	private struct LinkedSources
	{
		private System.Threading.CancellationTokenSource _source;

		private System.Threading.CancellationTokenSource _linkedSource;

		public System.Threading.CancellationTokenSource Source
		{
			get
			{
				return _source;
			}
			private set
			{
				_source = value;
			}
		}

		public System.Threading.CancellationTokenSource LinkedSource
		{
			get
			{
				return _linkedSource;
			}
			private set
			{
				_linkedSource = value;
			}
		}

		public LinkedSources(System.Threading.CancellationTokenSource source, System.Threading.CancellationTokenSource linkedSource)
		{
			// Assigns every field before the property setters run, which struct constructors need
			// because the setters are members of this.
			this = default(LinkedSources);
			// Only the owned source is required; the linked source is stored as given.
			if (source == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(27411));
			}
			LinkedSource = linkedSource;
			Source = source;
		}
	}

	public TlsDataFlowChannel(RequestPipeline pipeline)
	{
		string text = StringUtilities.Format(StringLookup.GetString(62628), typeof(TlsDataFlowChannel).FullName);
		_objectName = text;
		if (pipeline == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(62834));
		}
		// The channel id comes from pipeline.Limit and is stamped on every operation this channel
		// creates.
		_channelId = pipeline.Limit;
		_lifecycle = new ChannelLifecycle();
		_sends = pipeline.Sources;
		_receives = pipeline.Filters;
		_notifications = pipeline.Tags;
		_logger = pipeline.Options;
		_contextFactory = pipeline.ResponseFactory;
		Func<Tls13Error, IExecutionContext, Task> errorHandler = pipeline.Handler;
		// Captured into a local so the lambda does not hold on to pipeline; every call goes
		// through InvokeSafelyAsyncTwo.
		_errorHandler = (error, context) => DelegateExtensions.InvokeSafelyAsyncTwo(errorHandler, error, context);
		_timeouts = pipeline.Scheduler.Timeouts;
		_pendingBuffers = new System.Collections.Generic.Queue<Segment<byte>>();
		// Both start empty, so HasBufferedData returns false until EnqueueBuffer adds a segment.
		_currentBuffer = (_currentBufferOwner = Segment<byte>.Empty);
		_starter = pipeline.StartHandler;
		_runningFlag = new AtomicFlag();
		// The flag is set before the fault-tolerant pipeline is built around it, so the pipeline
		// starts in the running state.
		_runningFlag.TrySet();
		_resultHandler = HandleResultAsync;
		IChainedHandler<Tls13Result<IVisitable>, UnitValue> handler = HandlerFactory.CreateHandler2(_resultHandler, Mode3.Sequential);
		// Results are handled in sequential mode by HandleResultAsync, and exceptions re-enter the
		// same pipeline via HandleFaultAsync.
		_pipeline = HandlerExtensions.CreateFaultTolerant(handler, () => CompletedTasks.Completed, HandleFaultAsync, _runningFlag);
		_sequence = 0;
		_transports = Option<CipherState>.Empty;
		_queuedSends = new System.Collections.Generic.Queue<TransferOptions>();
		_listeners = new System.Collections.Generic.List<TransferOperation>();
		_sendInProgress = false;
		// Starts with a completed task so that CloseAsync2 does not wait when nothing has been
		// written.
		_lastOperation = new AtomicReference<Task>(CompletedTasks.Completed);
	}

	/// <summary>
	/// Wraps the buffer in an ApplicationData envelope and, inside the pipeline, passes it through
	/// SendMessageAsync to _receives as a ChunkWriter; the returned task is the completer's value.
	/// An empty buffer returns 0 without posting, but only after the send-state check has passed.
	/// </summary>
	public virtual Task<int> ReadSegmentAsync(System.ArraySegment<byte> buffer)
	{
		EnsureNotDisposed();
		BeginOperation();
		if (buffer.Count == 0)
		{
			return CompletedTasks.Zero;
		}
		TaskCompleter<int> completer = new TaskCompleter<int>();
		// Recorded so that a later CloseAsync2 waits for this write to settle first.
		_lastOperation.Exchange(completer.Task);
		return ExecuteAsync(() =>
		{
			try
			{
				// Checked again because the action runs later, and the channel may have been
				// disposed or stopped sending in the meantime.
				EnsureNotDisposed();
				BeginOperation();
				// Transports are read when the action runs, so an earlier ReplaceTransportsAsync
				// is already applied.
				Option<CipherState> transports = _transports;
				return SendMessageAsync(new PayloadEnvelope(buffer, AlertLevel.ApplicationData), transports, completer, System.Threading.CancellationToken.None);
			}
			catch (Exception ex)
			{
				// Fails the caller's task as well as rethrowing to the wrapper, so the awaiting
				// caller does not hang.
				completer.TrySetException(ex);
				throw;
			}
		}, completer, SendRequest.Await);
	}

	/// <summary>
	/// Close runs once: a second caller only awaits ClosedTask. The first waits for the last write,
	/// posts AwaitCompletionAsync to send close_notify, waits up to ConnectTimeout for ClosedTask,
	/// logs any failure, and always marks the lifecycle closed.
	/// </summary>
	public virtual async Task CloseAsync2()
	{
		EnsureNotDisposed();
		if (!_lifecycle.TryBeginClose())
		{
			await TaskExtensions2.ConfigureAwait(_lifecycle.ClosedTask, false);
			return;
		}
		try
		{
			try
			{
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(62949));
				// Failures of the previous write are ignored here; only its completion matters.
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(() => _lastOperation.Value), false);
				TaskCompleter<int> completer = new TaskCompleter<int>();
				await TaskExtensions2.ConfigureAwait2(ExecuteAsync(async () => await TaskExtensions2.ConfigureAwait(AwaitCompletionAsync(completer), false), completer, SendRequest.Await), false);
				await TaskExtensions2.ConfigureAwait(TaskExtensions2.WithTimeout2(_lifecycle.ClosedTask, _timeouts.ConnectTimeout), false);
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(62903), ex);
			}
		}
		finally
		{
			_lifecycle.MarkClosed();
		}
	}

	/// <summary>
	/// Unlike ReadSegmentAsync, this goes through EnqueueSendAsync, so the buffer becomes an
	/// EntryCollector on _sends with ReadTimeout, or waits in _queuedSends while another one is
	/// outstanding.
	/// </summary>
	public virtual Task<int> ReadSegmentAsync2(System.ArraySegment<byte> buffer)
	{
		EnsureNotDisposed();
		if (buffer.Count == 0)
		{
			return CompletedTasks.Zero;
		}
		return EnqueueSendAsync((Segment<byte>)buffer, SendRequest.Await, System.Threading.CancellationToken.None, _timeouts.ReadTimeout);
	}

	public void Dispose()
	{
		// Blocks the calling thread until the whole asynchronous close and dispose sequence
		// finishes.
		CloseAsync().Wait();
	}

	public async Task CloseAsync()
	{
		// AwaitPendingAsync yields the lifecycle's DisposedTask; getting it and then awaiting it
		// are each bounded by ConnectTimeout.
		Task pending = await TaskExtensions2.ConfigureAwait2(TaskExtensions2.WithTimeout(AwaitPendingAsync(), _timeouts.ConnectTimeout), false);
		await TaskExtensions2.ConfigureAwait(TaskExtensions2.WithTimeout2(pending, _timeouts.ConnectTimeout), false);
	}

	/// <summary>
	/// Visitor callback for an EntryCollector result. ApplicationData is queued and then either
	/// reported as 1 or copied into the operation's stream before the queue is drained. Other
	/// content types record a signal, or are resubmitted when the collector can still read.
	/// </summary>
	public virtual async Task HandleAsync(ITransfer transfer)
	{
		EnsureNotDisposed();
		BeginShutdown();
		if (transfer == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(63044));
		}
		// An already cancelled operation is recorded as -1 and nothing else happens.
		if (transfer.Operation.Source == DelayKind.Cancelled)
		{
			transfer.Operation.Record(-1);
			return;
		}
		EntryCollector collector = transfer.Operation as EntryCollector;
		Exception error = null;
		try
		{
			_lifecycle.HasReceived = true;
			Segment<byte> data = transfer.Data;
			int result = 0;
			if (transfer.ContentType == AlertLevel.ApplicationData)
			{
				if (data.IsEmpty)
				{
					_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63092));
				}
				EnqueueBuffer(data);
				// result is still 0 here, so the choice reduces to CanRead and buffered data, and
				// the buffer was just queued: a readable collector records 1 without copying,
				// otherwise the queued bytes are copied into the operation's stream and the copied
				// count is recorded.
				result = ShouldReadBuffered(collector, result) ? 1 : ReadBuffered(transfer.Operation.Stream);
				collector.Begin();
			}
			else
			{
				// Records -1 when the collector has no data and 1 when it has.
				result = GetSignal(collector);
				collector.End();
				// A collector that can still read is resubmitted with its own stream, completer,
				// token and delay, and returns without recording a result.
				if (!CannotRetry(collector))
				{
					await TaskExtensions2.ConfigureAwait(SendBufferAsync(collector.Stream, _transports, collector.CounterView.GetValue(), collector.CancellationToken, collector.Delay), false);
					return;
				}
			}
			collector.Record(result);
			// Submits any requests that were queued behind this collector.
			await TaskExtensions2.ConfigureAwait(DrainQueueAsync(), false);
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (error != null)
		{
			// The failure is reported through the collector's completer, so its caller sees the
			// alert.
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, collector.CounterView), false);
		}
	}

	/// <summary>
	/// Visitor callback for a finished ChunkWriter: ends the writer and records the byte count
	/// reported by the completion.
	/// </summary>
	public virtual async Task HandleAsync(ITransferRequest completion)
	{
		EnsureNotDisposed();
		BeginShutdown();
		if (completion == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(63038));
		}
		ChunkWriter writer = completion.Writer;
		Exception error = null;
		try
		{
			_lifecycle.HasReceived = true;
			writer.End();
			writer.Record(completion.BytesWritten);
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (error != null)
		{
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, writer.CounterView), false);
		}
	}

	/// <summary>
	/// Runs the counter and, on failure, reports it through the counter's result source before also
	/// setting the exception on that source directly.
	/// </summary>
	public virtual async Task HandleAsync(IRecordCounter counter)
	{
		EnsureNotDisposed();
		BeginShutdown();
		Exception error = null;
		if (counter == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(11992));
		}
		try
		{
			await TaskExtensions2.ConfigureAwait(counter.RunAsync(), false);
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (error != null)
		{
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, (Option<TaskCompleter<int>>)counter.ResultSource), false);
			counter.ResultSource.TrySetException(error);
		}
	}

	/// <summary>
	/// Writes an envelope, using currentTransports when present and otherwise _transports; after a
	/// successful write nextTransports, when present, replaces _transports. The record is therefore
	/// protected with the old keys and later ones with the new keys. An empty payload returns 0 at
	/// once and, when closing, marks the lifecycle closed.
	/// </summary>
	public virtual Task<int> SendAsync(PayloadEnvelope envelope, Option<CipherState> currentTransports, Option<CipherState> nextTransports, bool closing)
	{
		EnsureNotDisposed();
		BeginOperation();
		bool failed = false;
		try
		{
			if (envelope.Payload.IsEmpty)
			{
				if (closing)
				{
					_lifecycle.MarkClosed();
				}
				return CompletedTasks.Zero;
			}
			// A closing write completes the lifecycle's shared CloseCompleter, so close waiters
			// see its result.
			TaskCompleter<int> completer = (closing ? _lifecycle.CloseCompleter : new TaskCompleter<int>());
			_lastOperation.Exchange(completer.Task);
			return ExecuteAsync(async () =>
			{
				try
				{
					try
					{
						EnsureNotDisposed();
						BeginOperation();
						Option<CipherState> transports = currentTransports.OrElseValue(_transports);
						Task send = SendMessageAsync(envelope, transports, completer, System.Threading.CancellationToken.None);
						await TaskExtensions2.ConfigureAwait(send, false);
						_transports = nextTransports.OrElseValue(_transports);
					}
					catch (Exception ex)
					{
						// Failures go only to the completer and are not rethrown, so the finally
						// still ends the close.
						completer.TrySetException(ex);
					}
				}
				finally
				{
					if (closing)
					{
						_lifecycle.EndClose();
					}
				}
			}, completer, SendRequest.Await);
		}
		catch
		{
			// Reached only if posting itself throws; the finally then marks a closing channel
			// closed so nothing waits on a close that never started.
			failed = true;
			throw;
		}
		finally
		{
			if (failed && closing)
			{
				_lifecycle.MarkClosed();
			}
		}
	}

	public Task<int> SendAsync(PayloadEnvelope envelope, Option<CipherState> currentTransports, Option<CipherState> nextTransports)
	{
		return SendAsync(envelope, currentTransports, nextTransports, false);
	}

	public virtual Task<int> WriteAsync(SendRequest request)
	{
		return WriteAsync(request, _timeouts.ReadTimeout);
	}

	public Task<int> WriteAsync(SendRequest request, TimeSpan timeout)
	{
		EnsureNotDisposed();
		// An empty segment reads nothing in SendBufferAsync; unless the stream has ended it only
		// checks the receive state and then submits the collector.
		return EnqueueSendAsync(Segment<byte>.Empty, request, System.Threading.CancellationToken.None, timeout);
	}

	/// <summary>
	/// Creates a ReadOperation with a fresh cancellation source, builds its context, and registers
	/// it as a listener from inside the pipeline; the context is returned after the registration
	/// has run.
	/// </summary>
	public virtual async Task<IExecutionContext> RunPipelineAsync()
	{
		EnsureNotDisposed();
		BeginShutdown();
		ReadOperation operation = CreateContext();
		IExecutionContext context = _contextFactory(operation);
		await TaskExtensions2.ConfigureAwait2(ExecuteAsync(async () =>
		{
			try
			{
				await TaskExtensions2.ConfigureAwait(AddListener(operation), false);
			}
			catch (Exception ex)
			{
				// The exception is written to the console and rethrown to the wrapper.
				Console.WriteLine(ex);
				throw;
			}
		}, SendRequest.Await), false);
		return context;
	}

	/// <summary>
	/// Posted with NoWait, so the returned task completes with 0 right away; the assignment happens
	/// in pipeline order, after any work posted before it.
	/// </summary>
	public virtual Task ReplaceTransportsAsync(Option<CipherState> transports)
	{
		return ExecuteAsync(() =>
		{
			_transports = transports;
			return CompletedTasks.Completed;
		}, SendRequest.NoWait);
	}

	/// <summary>
	/// Runs inside the pipeline so the count matches what ReadBuffered would see; e.g. pending
	/// segments of 5 and 3 bytes plus a 2-byte current remainder give 10.
	/// </summary>
	Task<int> IStreamProvider.GetBufferedCountAsync()
	{
		EnsureNotDisposed();
		TaskCompleter<int> completer = new TaskCompleter<int>();
		return ExecuteAsync(() =>
		{
			EnsureNotDisposed();
			if (HasBufferedData())
			{
				int value = System.Linq.Enumerable.Sum(_pendingBuffers, (Segment<byte> buffer) => buffer.Count) + _currentBuffer.Count;
				completer.SetResult(value);
			}
			else
			{
				completer.SetResult(0);
			}
			return CompletedTasks.Completed;
		}, completer, SendRequest.Await);
	}

	/// <summary>
	/// Starts the sends, receives and notifications handlers once; a second call throws because
	/// TryBeginStart fails.
	/// </summary>
	public virtual void Shutdown()
	{
		EnsureNotDisposed();
		bool started = _lifecycle.TryBeginStart();
		if (!started)
		{
			throw new InvalidOperationException(StringLookup.GetString(26887));
		}
		_sends.Start();
		_receives.Start();
		_notifications.Start();
		_lifecycle.CompleteStart();
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return StringUtilities.Format(StringLookup.GetString(62720), ChannelName, ObjectExtensions.ToStringOrDefault(_sends), ObjectExtensions.ToStringOrDefault(_receives), _channelId, _sequence);
	}

	/// <summary>
	/// Sends close_notify through _receives unless the channel is no longer running or sending is
	/// disabled. In that case both the caller's completer and the close completer get -1. Failures
	/// go to both completers instead of propagating.
	/// </summary>
	protected async Task AwaitCompletionAsync(TaskCompleter<int> completer)
	{
		TaskCompleter<int> closeCompleter = _lifecycle.CloseCompleter;
		try
		{
			if (!_lifecycle.IsRunning || !_lifecycle.SendEnabled.IsSet)
			{
				completer.TrySetResult(-1);
				closeCompleter.TrySetResult(-1);
				return;
			}
			Tls13Result<ChunkWriter> result = CreateReceiveEnvelope();
			// The alert comes from the error result built by CreateReceiveEnvelope, and the writer
			// gets empty transports, so the default transports apply.
			ChunkWriter writer = CreateChunkWriter(CreateAlertEnvelope(result.Error.Alert), Option<CipherState>.Empty, completer, System.Threading.CancellationToken.None);
			await TaskExtensions2.ConfigureAwait(ProcessReceiveAsync(result, writer), false);
		}
		catch (Exception ex)
		{
			completer.TrySetException(ex);
			closeCompleter.TrySetException(ex);
		}
	}

	/// <summary>
	/// Builds an error result that carries a close_notify warning alert.
	/// </summary>
	protected Tls13Result<ChunkWriter> CreateReceiveEnvelope()
	{
		return MonadExtensions.ToResult<ChunkWriter>(new Tls13Error(CreateCloseNotify()));
	}

	/// <summary>
	/// TryBeginComplete lets only the first of Complete and FaultChannels act; the handlers are
	/// completed in the order receives, sends, notifications.
	/// </summary>
	protected virtual void Complete()
	{
		EnsureNotDisposed();
		BeginShutdown();
		if (_lifecycle.TryBeginComplete())
		{
			CompleteSafely(_receives);
			CompleteSafely(_sends);
			CompleteSafely(_notifications);
		}
	}

	/// <summary>
	/// Same guard as Complete, but the handlers fail with the given error in the order sends,
	/// receives, notifications.
	/// </summary>
	protected virtual void FaultChannels(Exception error)
	{
		EnsureNotDisposed();
		BeginShutdown();
		if (_lifecycle.TryBeginComplete())
		{
			FailSafely(_sends, error);
			FailSafely(_receives, error);
			FailSafely(_notifications, error);
		}
	}

	/// <summary>
	/// The list has no locking of its own; callers reach it from pipeline actions and the result
	/// handler.
	/// </summary>
	protected virtual Task AddListener(TransferOperation operation)
	{
		_listeners.Add(operation);
		return CompletedTasks.Completed;
	}

	protected virtual Task RemoveListener(TransferOperation operation)
	{
		_listeners.Remove(operation);
		return CompletedTasks.Completed;
	}

	/// <summary>
	/// The operation starts with an empty segment, the channel id, the next sequence number and its
	/// own cancellation source.
	/// </summary>
	protected virtual ReadOperation CreateContext()
	{
		System.Threading.CancellationTokenSource cancellationSource = new System.Threading.CancellationTokenSource();
		return new ReadOperation(default(Segment<byte>), _channelId, NextSequence(), cancellationSource);
	}

	protected virtual void EnqueueBuffer(Segment<byte> buffer)
	{
		_pendingBuffers.Enqueue(buffer);
	}

	/// <summary>
	/// First serves the request from buffered data: if any bytes are copied, the completer gets
	/// that count and nothing is submitted (e.g. 6 buffered bytes and a 4-byte buffer complete with
	/// 4 and leave 2). Otherwise it submits an EntryCollector to _sends and sets _sendInProgress.
	/// </summary>
	protected virtual async Task SendBufferAsync(Segment<byte> buffer, Option<CipherState> transports, TaskCompleter<int> completer, System.Threading.CancellationToken cancellationToken, TimeSpan timeout)
	{
		EnsureNotDisposed();
		// The receive-state check is skipped while bytes are buffered, so they can still be read.
		CompleteOperation();
		int read = ReadBuffered(buffer);
		if (read != 0)
		{
			completer.TrySetResult(read);
			return;
		}
		// An empty request is checked against the receive state unless the stream has already
		// ended.
		if (buffer.IsEmpty && !Lifecycle.IsEndOfStream)
		{
			_lifecycle.EnsureCanReceive(ExceptionWrapper);
		}
		EntryCollector collector = CreateSendRequest(buffer, transports, completer, cancellationToken, timeout);
		Tls13Result<EntryCollector> request = MonadExtensions.Wrap(collector);
		IExecutionContext context = _contextFactory(collector);
		// A rejected request fails with an AlertException before any notification or listener
		// registration.
		if (!_sends.TryProcess(request, context))
		{
			throw AlertException.Wrap(new InvalidOperationException(StringLookup.GetString(63026)));
		}
		await TaskExtensions2.ConfigureAwait(ForwardNotificationAsync(request, context), false);
		// Registered before submission so CancelPending can reach it while it is pending.
		await TaskExtensions2.ConfigureAwait(AddListener(collector), false);
		await TaskExtensions2.ConfigureAwait(_sends.ProcessAsync(request, context), false);
		// From here on, EnqueueSendAsync queues new requests until DrainQueueAsync clears the
		// flag.
		_sendInProgress = true;
	}

	/// <summary>
	/// Disposal runs once; later callers get DisposedTask. The order is start if never started,
	/// close, stop, cancel listeners, complete or fail the handlers, await the starter, stop and
	/// drain the pipeline, wipe buffers, then dispose the cipher state.
	/// </summary>
	protected async Task<Task> AwaitPendingAsync()
	{
		if (!_lifecycle.TryBeginDispose())
		{
			return _lifecycle.DisposedTask;
		}
		try
		{
			try
			{
				if (!_lifecycle.HasStarted)
				{
					_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63179));
					// The handlers are started first so that they can be completed or failed
					// below.
					Shutdown();
				}
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63200));
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(CloseAsync2), false);
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63164));
				_lifecycle.BeginStop();
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63311));
				// Cancellation is posted to the pipeline, which still accepts work because
				// _runningFlag is only cleared below.
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(ClearListenersAsync), false);
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63335));
				Option<Exception> fault = _lifecycle.Fault;
				// A fault recorded by HandleErrorAsync makes the handlers fail with it; otherwise
				// they are completed normally.
				fault.Switch((Exception error) => DelegateExtensions.InvokeSafely(() => FaultChannels(error)), () => DelegateExtensions.InvokeSafely(Complete));
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63293));
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(_starter), false);
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63435));
				_runningFlag.TryClear();
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(_pipeline.ExecuteAsync), false);
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63391));
				await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(() => _pipeline.Completion), false);
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(63413));
				WipeBuffers();
				_logger.Write(Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61517));
				// Unwraps and then disposes the current cipher state; no transports means nothing
				// to do.
				_transports.Switch((CipherState cipher) =>
				{
					cipher.Unwrap();
					cipher.Dispose();
				}, () =>
				{
				});
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61539), ex);
				try
				{
					// Any teardown failure also fails the handlers, and a failure while doing that
					// is only logged.
					FaultChannels(ex);
				}
				catch (Exception ex2)
				{
					LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61487), ex2);
				}
			}
		}
		finally
		{
			// Ensures DisposedTask completes even when teardown threw.
			if (!_lifecycle.DisposedTask.IsCompleted)
			{
				_lifecycle.CompleteDispose();
			}
		}
		return _lifecycle.DisposedTask;
	}

	protected void EnsureNotDisposed()
	{
		_lifecycle.ThrowIfDisposed<TlsDataFlowChannel>(_objectName);
	}

	/// <summary>
	/// Throws, wrapped as AlertException, once the lifecycle has stopped.
	/// </summary>
	protected void BeginShutdown()
	{
		_lifecycle.EnsureNotStopped(ExceptionWrapper);
	}

	/// <summary>
	/// Throws, wrapped as AlertException, when the lifecycle no longer allows sending.
	/// </summary>
	protected void BeginOperation()
	{
		_lifecycle.EnsureCanSend(ExceptionWrapper);
	}

	protected void CompleteOperation()
	{
		if (!HasBufferedData())
		{
			_lifecycle.EnsureCanReceive(ExceptionWrapper);
		}
	}

	/// <summary>
	/// Maps an error result to the operation's outcome. A send shutdown with no success ends the
	/// close and records -1. A Qd failure disables sending and an Aje failure records 0. On
	/// unexpected cancellation or no success, a receive either starts a close_notify exchange or
	/// drains the queue; any other error goes through HandleFailureAsync. The captured exception is
	/// then recorded.
	/// </summary>
	protected virtual async Task NotifyListenerAsync(Tls13Error error, TransferOperation operation)
	{
		Exception failure = null;
		try
		{
			LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61685), error);
			Exception captured = FaultHandling.CaptureUnlessCancelled(error, operation);
			bool noSuccess = FaultHandling.HasNoSuccess(error);
			if (IsSendShutdown(operation, noSuccess))
			{
				_lifecycle.EndClose();
				operation.Record(-1);
				return;
			}
			if (FaultHandling.HasQdFailure(error))
			{
				_lifecycle.SendEnabled.TryClear();
			}
			if (FaultHandling.HasAjeFailure(error))
			{
				operation.Record(0);
				return;
			}
			if (FaultHandling.IsUnexpectedCancellation(error, operation) || noSuccess)
			{
				if (operation.Source == DelayKind.Receive)
				{
					if (noSuccess)
					{
						// The close alert is sent only when this call wins TryBeginClose, and the
						// operation is recorded as 0.
						_lifecycle.BeginClose();
						TaskCompleter<int> completer = new TaskCompleter<int>();
						if (_lifecycle.TryBeginClose())
						{
							await TaskExtensions2.ConfigureAwait2(ExecuteAsync(() => AwaitCompletionAsync(completer), completer, SendRequest.NoWait), false);
						}
						operation.Record(0);
					}
					else
					{
						await TaskExtensions2.ConfigureAwait(DrainQueueAsync(), false);
					}
				}
			}
			else
			{
				await TaskExtensions2.ConfigureAwait(HandleFailureAsync(captured, operation.CounterView), false);
			}
			operation.Record(captured);
		}
		catch (Exception ex)
		{
			failure = ex;
		}
		if (failure != null)
		{
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(failure, operation.CounterView), false);
			operation.Record(failure);
		}
	}

	/// <summary>
	/// Posts the wrapper to the pipeline. If TryProcess refuses, the error is the pipeline's
	/// completion exception when that task failed, or else an InvalidOperationException; it is
	/// wrapped, reported to the error handler and thrown.
	/// </summary>
	protected virtual async Task<int> ExecuteAsync(TaskWrapper wrapper, TaskCompleter<int> completer, SendRequest request)
	{
		if (!_pipeline.TryProcess(wrapper, new EmptyTransferContext()))
		{
			Exception error;
			if (!_pipeline.Completion.IsFaulted)
			{
				error = new InvalidOperationException();
			}
			else
			{
				error = _pipeline.Completion.Exception;
			}
			AlertException alert = AlertException.Wrap(error);
			await TaskExtensions2.ConfigureAwait(_errorHandler((Tls13Error)(Exception)alert, EmptyTransferContext.Empty), false);
			throw alert;
		}
		_pipeline.Process(wrapper, new EmptyTransferContext());
		// Only Await requests wait for the completer; any other request completes with 0 at once,
		// even before the action has run.
		Task<int> result = ((request != SendRequest.Await) ? CompletedTasks.Zero : completer.Task);
		return await TaskExtensions2.ConfigureAwait2(result, false);
	}

	protected virtual Task<int> ExecuteAsync(Func<Task> action, TaskCompleter<int> completer, SendRequest request)
	{
		return ExecuteAsync(new TaskWrapper(action), completer, request);
	}

	protected virtual Task<int> ExecuteAsync(Func<Task> action, SendRequest request)
	{
		TaskWrapper wrapper = new TaskWrapper(action);
		// Uses the wrapper's own result source as the completer.
		return ExecuteAsync(wrapper, wrapper.ResultSource, request);
	}

	/// <summary>
	/// Rejects a null envelope or an empty payload, then submits the envelope to _receives as a
	/// ChunkWriter.
	/// </summary>
	protected virtual async Task SendMessageAsync(PayloadEnvelope envelope, Option<CipherState> transports, TaskCompleter<int> completer, System.Threading.CancellationToken cancellationToken)
	{
		EnsureNotDisposed();
		BeginOperation();
		if (envelope == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(62641));
		}
		Segment<byte> payload = envelope.Payload;
		if (payload.IsEmpty)
		{
			throw new ArgumentException(StringLookup.GetString(8531));
		}
		ChunkWriter writer = CreateChunkWriter(envelope, transports, completer, cancellationToken);
		Tls13Result<ChunkWriter> result = MonadExtensions.Wrap(writer);
		await TaskExtensions2.ConfigureAwait(ProcessReceiveAsync(result, writer), false);
	}

	/// <summary>
	/// Same order as in SendBufferAsync: gate with TryProcess, forward a notification whose
	/// failures are ignored, register the listener, then submit.
	/// </summary>
	protected async Task ProcessReceiveAsync(Tls13Result<ChunkWriter> result, ChunkWriter writer)
	{
		IExecutionContext context = _contextFactory(writer);
		if (!_receives.TryProcess(result, context))
		{
			throw AlertException.Wrap(new InvalidOperationException(StringLookup.GetString(61573)));
		}
		await TaskExtensions2.ConfigureAwait(ForwardNotificationAsync(result, context), false);
		await TaskExtensions2.ConfigureAwait(AddListener(writer), false);
		await TaskExtensions2.ConfigureAwait(_receives.ProcessAsync(result, context), false);
	}

	/// <summary>
	/// The write timeout comes from WriteTimeoutMs, while CreateSendRequest uses the caller's
	/// timeout.
	/// </summary>
	protected virtual ChunkWriter CreateChunkWriter(PayloadEnvelope envelope, Option<CipherState> transports, TaskCompleter<int> completer, System.Threading.CancellationToken cancellationToken)
	{
		int num = NextSequence();
		LinkedSources sources = CreateLinkedSources(cancellationToken);
		return new ChunkWriter(envelope, _channelId, num, transports, completer, sources.LinkedSource.Token, sources.Source, _timeouts.WriteTimeoutMs);
	}

	/// <summary>
	/// Lets the message dispatch itself to a HandleAsync overload; failures are handled with no
	/// completer and then rethrown as AlertException.
	/// </summary>
	protected virtual async Task ProcessMessageAsync(IVisitable message)
	{
		Exception error = null;
		try
		{
			await TaskExtensions2.ConfigureAwait(message.AcceptVisitor(this), false);
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (error != null)
		{
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, Option<TaskCompleter<int>>.Empty), false);
			throw AlertException.Wrap(error);
		}
	}

	/// <summary>
	/// Copies queued segments into buffer until it is full or the queue is empty. E.g. segments of
	/// 5 and 3 bytes into a 6-byte buffer: 5 bytes are copied and the first segment is wiped, then
	/// 1 byte of the second is copied, leaving 2 in _currentBuffer; it returns 6.
	/// </summary>
	protected virtual int ReadBuffered(Segment<byte> buffer)
	{
		int read = 0;
		Segment<byte> destination = buffer;
		while (!destination.IsEmpty && HasBufferedData())
		{
			if (_currentBuffer.IsEmpty)
			{
				_currentBuffer = (_currentBufferOwner = _pendingBuffers.Dequeue());
			}
			int count = Math.Min(destination.Count, _currentBuffer.Count);
			Segment<byte> chunk = _currentBuffer.Slice(0, count);
			chunk.CopyTo(destination);
			read += count;
			destination = destination.Slice(count);
			_currentBuffer = _currentBuffer.Slice(count);
			if (_currentBuffer.IsEmpty)
			{
				TlsBufferExtensions.Wipe(_currentBufferOwner);
				_currentBufferOwner = Segment<byte>.Empty;
			}
		}
		return read;
	}

	protected virtual int NextSequence()
	{
		return System.Threading.Interlocked.Increment(ref _sequence);
	}

	protected virtual EntryCollector CreateSendRequest(Segment<byte> buffer, Option<CipherState> transports, TaskCompleter<int> completer, System.Threading.CancellationToken cancellationToken, TimeSpan timeout)
	{
		int num = NextSequence();
		LinkedSources sources = CreateLinkedSources(cancellationToken);
		// The timeout is truncated to whole milliseconds, e.g. 1.5 seconds gives 1500.
		return new EntryCollector(buffer, _channelId, num, transports, completer, sources.LinkedSource.Token, sources.Source, (int)timeout.TotalMilliseconds);
	}

	/// <summary>
	/// True only for a collector that can read, with count 0 and buffered data present.
	/// </summary>
	private bool ShouldReadBuffered(EntryCollector collector, int count)
	{
		if (!collector.CanRead)
		{
			return false;
		}
		if (count == 0)
		{
			return HasBufferedData();
		}
		return false;
	}

	private static int GetSignal(EntryCollector collector)
	{
		if (!collector.HasData)
		{
			return -1;
		}
		return 1;
	}

	/// <summary>
	/// Converts the exception into an internal-error result and posts it back through the pipeline.
	/// </summary>
	private async Task HandleFaultAsync(Exception exception)
	{
		await TaskExtensions2.ConfigureAwait(_pipeline.ProcessAsync((Tls13Result<IVisitable>)Tls13Error.InternalErrorFrom((Option<Exception>)exception), EmptyTransferContext.Empty), false);
	}

	/// <summary>
	/// Ignores operations that are already complete. Otherwise it unregisters the operation, then
	/// routes error results to NotifyListenerAsync and other results to ProcessMessageAsync. Any
	/// failure is reported and recorded on the operation. The cancellation source is disposed on
	/// every path except that early return.
	/// </summary>
	private async Task HandleResultAsync(Tls13Result<IVisitable> result, IExecutionContext context)
	{
		TransferOperation operation = context.RetryPolicy as TransferOperation;
		Exception error = null;
		try
		{
			if (operation.Completion.IsCompleted)
			{
				return;
			}
			await TaskExtensions2.ConfigureAwait(RemoveListener(operation), false);
			if (result.IsError)
			{
				await TaskExtensions2.ConfigureAwait(NotifyListenerAsync(result.Error, operation), false);
			}
			else
			{
				await TaskExtensions2.ConfigureAwait(ProcessMessageAsync(result.Value), false);
			}
		}
		catch (Exception ex)
		{
			error = ex;
		}
		try
		{
			if (error != null)
			{
				await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, operation.CounterView), false);
				operation.Record(error);
			}
		}
		finally
		{
			operation.CancellationSource.Dispose();
		}
	}

	/// <summary>
	/// True only when there was no success and the operation is a send.
	/// </summary>
	private static bool IsSendShutdown(IRetryPolicy policy, bool noSuccess)
	{
		return noSuccess && policy.Source == DelayKind.Send;
	}

	/// <summary>
	/// Notification failures are ignored so they cannot stop the request being submitted.
	/// </summary>
	private async Task ForwardNotificationAsync(object message, IExecutionContext context)
	{
		try
		{
			await TaskExtensions2.ConfigureAwait(_notifications.ProcessAsync(message, context), false);
		}
		catch (Exception)
		{
		}
	}

	private static LinkedSources CreateLinkedSources(System.Threading.CancellationToken cancellationToken)
	{
		System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource();
		System.Threading.CancellationTokenSource linkedSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationTokenSource.Token);
		return new LinkedSources(cancellationTokenSource, linkedSource);
	}

	/// <summary>
	/// Posts CancelPending to the pipeline and waits, so it runs in order with the actions that add
	/// to the same collections.
	/// </summary>
	private async Task ClearListenersAsync()
	{
		await TaskExtensions2.ConfigureAwait2(ExecuteAsync(() =>
		{
			CancelPending();
			return CompletedTasks.Completed;
		}, SendRequest.Await), false);
	}

	/// <summary>
	/// Stops the lifecycle and cancels pending work, logging any failure. It always records the
	/// fault and marks the lifecycle closed, then reports to the error handler; the recorded fault
	/// later makes disposal fail the handlers.
	/// </summary>
	private async Task HandleErrorAsync(Exception exception)
	{
		try
		{
			try
			{
				_lifecycle.BeginStop();
				CancelPending();
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61601), ex);
			}
		}
		finally
		{
			_lifecycle.Fault = (Option<Exception>)exception;
			_lifecycle.MarkClosed();
		}
		await TaskExtensions2.ConfigureAwait(_errorHandler((Tls13Error)exception, EmptyTransferContext.Empty), false);
	}

	private static void FailSafely(ITreeItem target, Exception error)
	{
		DelegateExtensions.InvokeSafely(() => target.Fail(error));
	}

	private static void CompleteSafely(ITreeItem target)
	{
		DelegateExtensions.InvokeSafely(target.Complete);
	}

	/// <summary>
	/// Logs the exception and builds the alert, runs error handling, then sets the alert on the
	/// completer if one was given.
	/// </summary>
	private async Task HandleFailureAsync(Exception exception, Option<TaskCompleter<int>> completer)
	{
		LoggerExtensions.LogFormat(_logger, Rebex.LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(61685), exception);
		AlertException alert = AlertException.FromException(exception);
		await TaskExtensions2.ConfigureAwait(HandleErrorAsync(exception), false);
		completer.Switch((TaskCompleter<int> pending) => pending.TrySetException(alert), () =>
		{
		});
	}

	/// <summary>
	/// Cancels the completers of queued requests and the cancellation sources of listeners whose
	/// source is not Send. Send listeners are dropped from the list without being cancelled.
	/// </summary>
	private void CancelPending()
	{
		System.Collections.Generic.Queue<TransferOptions> queued = _queuedSends;
		SequenceExtensions.ForEach(queued, (TransferOptions options) => options.Indices.TrySetCanceled());
		System.Collections.Generic.IEnumerable<TransferOperation> listeners = System.Linq.Enumerable.Where(_listeners, (TransferOperation listener) => listener.Source != DelayKind.Send);
		SequenceExtensions.ForEach(listeners, (TransferOperation listener) => listener.CancellationSource.Cancel());
		_queuedSends.Clear();
		_listeners.Clear();
	}

	/// <summary>
	/// Replays queued requests until one is submitted, which sets _sendInProgress again, or the
	/// queue is empty. Requests that are already complete are skipped, and ones served from
	/// buffered data complete without stopping the loop. A failure is reported through the
	/// completer of the entry last dequeued.
	/// </summary>
	private async Task DrainQueueAsync()
	{
		TaskCompleter<int> completer = null;
		Exception error = null;
		try
		{
			_sendInProgress = false;
			while (!_sendInProgress && _queuedSends.Count != 0)
			{
				TransferOptions options = _queuedSends.Dequeue();
				completer = options.Indices;
				if (completer.Task.IsCompleted)
				{
					continue;
				}
				await TaskExtensions2.ConfigureAwait(SendBufferAsync(options.Payload, _transports, options.Indices, options.Cancellation, options.Timeout), false);
			}
		}
		catch (Exception ex)
		{
			error = ex;
		}
		if (error != null)
		{
			await TaskExtensions2.ConfigureAwait(HandleFailureAsync(error, (Option<TaskCompleter<int>>)completer), false);
		}
	}

	private static bool CannotRetry(IRetryPolicy policy)
	{
		return !policy.CanRead;
	}

	/// <summary>
	/// Inside the pipeline, the request is queued when a collector is outstanding and passed to
	/// SendBufferAsync otherwise; e.g. two reads posted back to back give one submitted collector
	/// and one queued request.
	/// </summary>
	private Task<int> EnqueueSendAsync(Segment<byte> buffer, SendRequest request, System.Threading.CancellationToken cancellationToken, TimeSpan timeout)
	{
		TaskCompleter<int> completer = new TaskCompleter<int>();
		return ExecuteAsync(() =>
		{
			try
			{
				EnsureNotDisposed();
				CompleteOperation();
				if (_sendInProgress)
				{
					TransferOptions item = new TransferOptions(buffer, completer, cancellationToken, timeout);
					_queuedSends.Enqueue(item);
					return CompletedTasks.Completed;
				}
				Option<CipherState> transports = _transports;
				return SendBufferAsync(buffer, transports, completer, cancellationToken, timeout);
			}
			catch (Exception ex)
			{
				completer.TrySetException(ex);
				throw;
			}
		}, completer, request);
	}

	private bool HasBufferedData()
	{
		if (_currentBuffer.IsEmpty)
		{
			return _pendingBuffers.Count > 0;
		}
		return true;
	}

	/// <summary>
	/// Wipes the whole owner segment, including bytes already read, and then every queued segment.
	/// </summary>
	private void WipeBuffers()
	{
		TlsBufferExtensions.Wipe(_currentBufferOwner);
		while (_pendingBuffers.Count > 0)
		{
			Segment<byte> buffer = _pendingBuffers.Dequeue();
			TlsBufferExtensions.Wipe(buffer);
		}
	}

	private static CipherSpec2 CreateCloseNotify()
	{
		return new CipherSpec2(TlsAlertLevel.Warning, AlertCode.CloseNotify);
	}
}
