/*
 * Builds, for each connection, a graph of linked asynchronous handlers. The graph reads records
 * from the connection, decrypts and classifies them, drives a handshake state machine, and pushes
 * results and outgoing records through a shared data-flow channel. TlsSession2 keeps the parts
 * that every ProcessRecord call reuses: record encoder and decryptor, handshake message reader,
 * spec reader and writer, transition table and entry factory. Each call creates fresh handlers,
 * wires them with LinkTo and returns a ServiceHost over the channel and the handshake controller.
 * PipelineFactory2 supplies the handler constructors, each of which wraps a transform, an optional
 * filter and targets in a DataflowRequestProcessor. CloseAsync disposes the entry factory and
 * marks the instance disposed, after which ProcessRecord throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex;

internal class TlsSession2 : IRecordProcessor, IClosable
{
	private const string ErrorHandlerName = "Error_Handler";

	private const string ReceiveChannelName = "Receive_Channel";

	private const string ReceiveProxyName = "Receive_proxy";

	private const string SendChannelName = "Send_Channel";

	private const string RecordSerializerName = "Record_Serializer";

	private const string RecordDeserializerName = "Record_Deserializer";

	private const string RecordFragmentName = "Record_Fragment";

	private const string AlertDataToChannelMessageName = "AlertData2ChannelMessage";

	private const string AppDataToChannelMessageName = "AppData2ChannelMessage";

	private const string HandshakeFragmentName = "Handshake_Fragment";

	private const string HandshakeDeserializerName = "Handshake_Deserializer";

	private const string ProcessHandshakeMessageName = "Process_Handshake_Message";

	private const string HandshakeToChannelMessageName = "Handshake2ChannelMessage";

	private const string SendHandshakeMessageName = "Send_Handshake_Message";

	private const string ValidateFullRecordName = "Validate_Full_Record";

	private const string ValidateRecordFragmentName = "Validate_Record_Fragment";

	private const string AlertDeserializerName = "Alert_Deserializer";

	private const string ChangeCipherSpecNodeName = "ChangeCipherSpecNode (Compatibility layer)";

	private const string CreateDataChannelSendMessageName = "CreateDataChannelSendNMessage";

	private const string LoggerName = "Logger";

	private const string DowngradeTlsName = "DowngradeTls";

	/// <summary>
	/// Used only by specHandler to turn HandshakeParameters into CipherSpec2 values, whereas
	/// specWriter is handed to every receive delegate that ProcessRecord builds.
	/// </summary>
	private readonly SpecReader specReader;

	private readonly SpecWriter specWriter;

	private readonly IEntryFactory entryFactory;

	/// <summary>
	/// Built once in the constructor by CreateHandshakeReader and given to every recordHandler this
	/// instance creates, so all connections share its dispatch table and extension policy.
	/// </summary>
	private readonly IBufferFactory handshakeReader;

	/// <summary>
	/// recordDecryptor serves the inbound side through responseHandler, and recordEncoder serves
	/// the outbound side through recordProcessor. Both are single instances reused by every
	/// ProcessRecord call.
	/// </summary>
	private readonly RecordDecryptor recordDecryptor;

	private readonly RecordEncoder recordEncoder;

	/// <summary>
	/// Set only after DisposeTransportAsync completes. If that disposal throws, the flag stays
	/// false and ProcessRecord keeps accepting calls.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// One table for the whole instance; each call's transitionHandler uses it together with that
	/// call's own per-connection entry.
	/// </summary>
	private readonly IEntryComparer transitionTable;

	/// <summary>
	/// Created during type initialization with its own ProcessorRegistry as entry factory. Calling
	/// CloseAsync on this shared instance disposes that registry for every user of Instance.
	/// </summary>
	private static readonly IRecordProcessor instance = new TlsSession2(new ProcessorRegistry());

	public static IRecordProcessor Instance => instance;

	/// <summary>
	/// Rejects a null factory before creating any other part. Everything built here is then reused
	/// across all connections handled by this instance.
	/// </summary>
	public TlsSession2(IEntryFactory entryFactory)
	{
		if (entryFactory == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(61931));
		}
		recordEncoder = new RecordEncoder();
		recordDecryptor = new RecordDecryptor();
		this.entryFactory = entryFactory;
		handshakeReader = CreateHandshakeReader();
		specReader = new SpecReader();
		specWriter = new SpecWriter();
		transitionTable = new TransitionTable();
	}

	public ServiceHost ProcessRecord(IConnection connection, int connectionId, ILogSink logger, Tls13Configuration configuration)
	{
		// Runs before argument validation, so a closed processor reports disposal even when the
		// arguments are also null.
		ThrowIfDisposed();
		if (connection == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(3345));
		}
		if (logger == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(27385));
		}
		if (configuration == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(60124));
		}
		Func<int, string, ILogSink, IRetryPolicy, IExecutionContext> createLog = MessageLog.Create;
		// Partial application of MessageLog.Create, one argument at a time. Binding connectionId
		// leaves a four-argument function, binding the looked-up string leaves three, and binding
		// logger leaves Func<IRetryPolicy, IExecutionContext>. With connectionId 7, calling
		// contextFactory(policy) therefore runs Create(7, thatString, logger, policy).
		Func<IRetryPolicy, IExecutionContext> contextFactory = DelegateExtensions.BindFirstOfThree<ILogSink, IRetryPolicy, IExecutionContext>(DelegateExtensions.BindFirstOfFour<string, ILogSink, IRetryPolicy, IExecutionContext>(DelegateExtensions.BindFirstOfFive<int, string, ILogSink, IRetryPolicy, IExecutionContext>(createLog, connectionId), StringLookup.GetString(2495)), logger);
		// Log objects are forwarded to logger one at a time; this handler's Completion is one of
		// the six tasks gathered into receiveTask.
		IChainedHandler<object, UnitValue> logHandler = HandlerFactory.CreateHandler2<object>(LogForwarder.CreateLogHandler(logger), Mode3.Sequential);
		logHandler.Name = StringLookup.GetString(61835);
		// The per-connection entry the handshake state machine works on; only transitionHandler
		// receives it.
		IStreamEntry entry = entryFactory.CreateEntry(connectionId, logger);
		// Inbound source that reads byte segments from the connection into responseHandler. It
		// gets more input each time moreDataHandler links back to it.
		IChainedHandler<Tls13Result<EntryCollector>, Tls13Result<Segment<byte>>> chunkReader = PipelineFactory2.CreateContextSourceTransform<EntryCollector, Segment<byte>, ChunkReaderNode.ReceiveBufferState>(ChunkReaderNode.CreateChunkReader(connection), new IRequestHandler<Tls13Result<Segment<byte>>>[0]);
		chunkReader.Name = StringLookup.GetString(61828);
		// Second inbound source, producing empty payloads. sizeHandler feeds it, and
		// RequestPipeline also receives it.
		IChainedHandler<Tls13Result<EntryCollector>, Tls13Result<Segment<byte>>> emptySource = PipelineFactory2.CreateRawAsyncTransform<EntryCollector, Segment<byte>>(EmptyPayloadSource.GetEmptyProvider(), new IRequestHandler<Tls13Result<Segment<byte>>>[0]);
		emptySource.Name = StringLookup.GetString(61876);
		// Last transform before the count receiver on the outbound path: recordProcessor feeds it
		// and countReceiver consumes its int results.
		IChainedHandler<Tls13Result<ChunkWriter>, Tls13Result<int>> byteCounter = PipelineFactory2.CreateRawAsyncTransform<ChunkWriter, int>(RecordCounting.CreateCounter(connection), new IRequestHandler<Tls13Result<int>>[0]);
		byteCounter.Name = StringLookup.GetString(61862);
		// Encodes outgoing data with recordEncoder under the given configuration; its output goes
		// to byteCounter.
		IChainedHandler<Tls13Result<ChunkWriter>, Tls13Result<ChunkWriter>> recordProcessor = PipelineFactory2.CreateSourceAsyncTransform<ChunkWriter, ChunkWriter>(RecordPipeline2.CreateProcessor(recordEncoder, configuration, logger), new IRequestHandler<Tls13Result<ChunkWriter>>[0]);
		recordProcessor.Name = StringLookup.GetString(62041);
		// Meeting point for both sources and for alertHandler's loop back. It decrypts segments
		// with recordDecryptor into HandshakeParameters for the two rule handlers.
		IChainedHandler<Tls13Result<Segment<byte>>, Tls13Result<HandshakeParameters>> responseHandler = PipelineFactory2.CreateContextSourceTransform<Segment<byte>, HandshakeParameters, HandshakeParameters>(ResponseProcessor.CreateResponseHandler(recordDecryptor, logger), new IRequestHandler<Tls13Result<HandshakeParameters>>[0]);
		responseHandler.Name = StringLookup.GetString(62023);
		// Passes only parameters for which HasPendingMore holds and sends them to chunkReader, so
		// another read from the connection follows.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<EntryCollector>> moreDataHandler = PipelineFactory2.CreateFilteredContextSourceTransform<HandshakeParameters, EntryCollector, UnitValue>(ReceiveMoreDataNode.GetMoreDataHandler(), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(ReceiveMoreDataNode.HasPendingMore), new IRequestHandler<Tls13Result<EntryCollector>>[0]);
		moreDataHandler.Name = StringLookup.GetString(62067);
		// receiveTask and pipeline start as null because later handlers need each other. The
		// controller needs channel, channel needs sendMessage, and sendMessage needs a handler
		// that targets the controller.
		Task receiveTask = null;
		DataflowHandshakeController pipeline = null;
		IChainedHandler<Tls13Result<HandshakeContext>, UnitValue> lazyPipeline = HandlerFactory.CreateLazyHandler<Tls13Result<HandshakeContext>, UnitValue>(() => pipeline);
		// Binds the error-logging sender to the lazy handler, so errors the channel reports are
		// routed into the handshake controller.
		Func<Tls13Error, IExecutionContext, Task> sendMessage = DelegateExtensions.InvokeChecked<IRequestHandler<Tls13Result<HandshakeContext>>, Func<Tls13Error, IExecutionContext, Task>>(CreateErrorLoggingSender(logger), lazyPipeline);
		TlsDataFlowChannel channel = PipelineFactory2.CreatePipeline(new RequestPipeline(connectionId, emptySource, recordProcessor, logHandler, () => receiveTask, contextFactory, sendMessage, configuration, logger));
		// Advances the handshake state machine from HandshakeMessage2 to HandshakeContext,
		// accepting only messages for which IsTransitionValid holds; readerHandler applies the
		// same check first.
		IChainedHandler<Tls13Result<HandshakeMessage2>, Tls13Result<HandshakeContext>> transitionHandler = PipelineFactory2.CreateFilteredSourceTransform<HandshakeMessage2, HandshakeContext, IStreamEntry>(HandshakeStateMachine.CreateTransitionHandler(entry, entryFactory, transitionTable), new Func<Tls13Result<HandshakeMessage2>, IExecutionContext, bool>(HandshakeStateMachine.IsTransitionValid), new IRequestHandler<Tls13Result<HandshakeContext>>[0]);
		transitionHandler.Name = StringLookup.GetString(62051);
		// From here on, lazyPipeline resolves to this controller, which forwards messages into
		// transitionHandler.
		pipeline = PipelineFactory2.CreatePendingTask(channel, transitionHandler);
		// Turns cipher specs coming from specReceiver into IVisitable results for
		// channel.Pipeline.
		IChainedHandler<Tls13Result<CipherSpec2>, Tls13Result<IVisitable>> resultHandler = PipelineFactory2.CreateSourceAsyncTransform<CipherSpec2, IVisitable>(ResultSelectors.GetResultFactory(), new IRequestHandler<Tls13Result<IVisitable>>[0]);
		resultHandler.Name = StringLookup.GetString(61961);
		// Takes only parameters that PipelineFactory.Matches accepts and reads them into
		// CipherSpec2 with specReader.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<CipherSpec2>> specHandler = PipelineFactory2.CreateFilteredAsyncTransform<HandshakeParameters, CipherSpec2>(PipelineFactory.CreateHandler(specReader, logger), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(PipelineFactory.Matches), new IRequestHandler<Tls13Result<CipherSpec2>>[0]);
		specHandler.Name = StringLookup.GetString(62000);
		// Takes only results that MatchesSuccess accepts, coming from parametersReceiver, and
		// sends them on to channel.Pipeline.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<IVisitable>> sessionResultHandler = PipelineFactory2.CreateFilteredContextSourceTransform<HandshakeParameters, IVisitable, UnitValue>(ResultSelectors.GetSessionResultFactory(), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(ResultSelectors.MatchesSuccess), new IRequestHandler<Tls13Result<IVisitable>>[0]);
		sessionResultHandler.Name = StringLookup.GetString(62173);
		// Takes the parsed messages that IsEligible selects and routes them to emptySource, which
		// starts another pass through responseHandler.
		IChainedHandler<Tls13Result<HandshakeMessage2>, Tls13Result<EntryCollector>> sizeHandler = PipelineFactory2.CreateFilteredContextSourceTransform<HandshakeMessage2, EntryCollector, UnitValue>(ReceiveMoreDataNode.GetSizeHandler(), new Func<Tls13Result<HandshakeMessage2>, IExecutionContext, bool>(ReceiveMoreDataNode.IsEligible), new IRequestHandler<Tls13Result<EntryCollector>>[0]);
		sizeHandler.Name = StringLookup.GetString(62150);
		// Parses handshake messages with handshakeReader. Its ParseResult state is returned in
		// each ResultBox and passed into the next call, so parsing can continue across fragments.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<HandshakeMessage2>> recordHandler = PipelineFactory2.CreateFilteredContextSourceTransform<HandshakeParameters, HandshakeMessage2, ParseResult<HandshakeMessage2>>(RecordPipeline.CreateRecordPipeline(handshakeReader, logger), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(RecordPipeline.PassesFilter), new IRequestHandler<Tls13Result<HandshakeMessage2>>[0]);
		recordHandler.Name = StringLookup.GetString(62195);
		// Sends each handshake context out through the channel using SendPump, then forwards it to
		// contextReceiver.
		IChainedHandler<Tls13Result<HandshakeContext>, Tls13Result<HandshakeContext>> sendHandler = PipelineFactory2.CreateRawTransform<HandshakeContext, HandshakeContext, SendPump.SendContext>(SendPump.CreateSendHandler(channel), new IRequestHandler<Tls13Result<HandshakeContext>>[0]);
		sendHandler.Name = StringLookup.GetString(62108);
		// Unfiltered, so every context from contextReceiver becomes an IVisitable for
		// channel.Pipeline.
		IChainedHandler<Tls13Result<HandshakeContext>, Tls13Result<IVisitable>> sessionHandler = PipelineFactory2.CreateRawContextTransform<HandshakeContext, IVisitable, UnitValue>(ResultSelectors.GetSessionFactory(), new IRequestHandler<Tls13Result<IVisitable>>[0]);
		sessionHandler.Name = StringLookup.GetString(62085);
		// The lambda reads `pipeline.HandshakeTask` when the rule runs, not now. `pipeline` has
		// been assigned by this point, so the read cannot hit a null reference, but it returns
		// whatever task the controller holds at that moment.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<HandshakeParameters>> chainedRule = PipelineFactory2.CreateFilteredTransformWithContext<HandshakeParameters, HandshakeParameters, HandshakeParameters>(HandshakeRules.CreateChainedRule(() => pipeline.HandshakeTask), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(HandshakeRules.HasHandshakeRecord), new IRequestHandler<Tls13Result<HandshakeParameters>>[0]);
		chainedRule.Name = StringLookup.GetString(62124);
		// Accepts only parameters for which HasAlertRecord holds; chainedRule uses
		// HasHandshakeRecord instead. Both rules receive every output of responseHandler.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<HandshakeParameters>> defaultRule = PipelineFactory2.CreateFilteredAsyncTransform<HandshakeParameters, HandshakeParameters>(HandshakeRules.GetDefaultProcessor(), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(HandshakeRules.HasAlertRecord), new IRequestHandler<Tls13Result<HandshakeParameters>>[0]);
		defaultRule.Name = StringLookup.GetString(62295);
		// Each of the four receivers wraps its own CreateReceiveDelegate over the same channel,
		// sendMessage, specWriter and logger, and processes input sequentially. All four get the
		// same looked-up name.
		IChainedHandler<Tls13Result<CipherSpec2>, Tls13Result<CipherSpec2>> specReceiver = HandlerFactory.CreateChain3<Tls13Result<CipherSpec2>, Tls13Result<CipherSpec2>, UnitValue>(ReceiveHandlers.CreateReceiveDelegate<CipherSpec2>(channel, sendMessage, specWriter, logger), Mode3.Sequential, new IRequestHandler<Tls13Result<CipherSpec2>>[0]);
		specReceiver.Name = StringLookup.GetString(62334);
		IChainedHandler<Tls13Result<HandshakeContext>, Tls13Result<HandshakeContext>> contextReceiver = HandlerFactory.CreateChain3<Tls13Result<HandshakeContext>, Tls13Result<HandshakeContext>, UnitValue>(ReceiveHandlers.CreateReceiveDelegate<HandshakeContext>(channel, sendMessage, specWriter, logger), Mode3.Sequential, new IRequestHandler<Tls13Result<HandshakeContext>>[0]);
		contextReceiver.Name = StringLookup.GetString(62334);
		Func<Tls13Result<HandshakeParameters>, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<HandshakeParameters>>>> parametersReceive = ReceiveHandlers.CreateReceiveDelegate<HandshakeParameters>(channel, sendMessage, specWriter, logger);
		// Unlike the other three receivers, it is built with CreateChain5 and the
		// ShouldReceiveParameters filter, so it passes on only errors and completed
		// application-data parameters.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<HandshakeParameters>> parametersReceiver = HandlerFactory.CreateChain5<Tls13Result<HandshakeParameters>, Tls13Result<HandshakeParameters>, UnitValue>(parametersReceive, Mode3.Sequential, new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(ShouldReceiveParameters), new IRequestHandler<Tls13Result<HandshakeParameters>>[0]);
		parametersReceiver.Name = StringLookup.GetString(62334);
		IChainedHandler<Tls13Result<int>, Tls13Result<int>> countReceiver = HandlerFactory.CreateChain3<Tls13Result<int>, Tls13Result<int>, UnitValue>(ReceiveHandlers.CreateReceiveDelegate<int>(channel, sendMessage, specWriter, logger), Mode3.Sequential, new IRequestHandler<Tls13Result<int>>[0]);
		countReceiver.Name = StringLookup.GetString(62334);
		// Takes parameters that MatchesAlert accepts, logs them through the extension handler and
		// returns byte segments to responseHandler.
		IChainedHandler<Tls13Result<HandshakeParameters>, Tls13Result<Segment<byte>>> alertHandler = PipelineFactory2.CreateFilteredAsyncTransform<HandshakeParameters, Segment<byte>>(ExtensionHandlers.CreateLogHandler(logger), new Func<Tls13Result<HandshakeParameters>, IExecutionContext, bool>(ExtensionHandlers.MatchesAlert), new IRequestHandler<Tls13Result<Segment<byte>>>[0]);
		alertHandler.Name = StringLookup.GetString(62320);
		// The one state object shared by readerHandler before the transition and writerHandler
		// after it; both delegates are built from it.
		PendingState pendingState = new PendingState();
		IChainedHandler<Tls13Result<HandshakeMessage2>, Tls13Result<HandshakeMessage2>> readerHandler = PipelineFactory2.CreateFilteredTransform<HandshakeMessage2, HandshakeMessage2, UnitValue>(AsyncReaders.CreateReaderDelegate(pendingState), new Func<Tls13Result<HandshakeMessage2>, IExecutionContext, bool>(HandshakeStateMachine.IsTransitionValid), new IRequestHandler<Tls13Result<HandshakeMessage2>>[0]);
		IChainedHandler<Tls13Result<HandshakeContext>, Tls13Result<HandshakeContext>> writerHandler = PipelineFactory2.CreateContextTransform<HandshakeContext, HandshakeContext, UnitValue>(AsyncReaders.CreateWriterDelegate(pendingState), new IRequestHandler<Tls13Result<HandshakeContext>>[0]);
		readerHandler.Name = StringLookup.GetString(62213);
		writerHandler.Name = StringLookup.GetString(62213);
		IChainedHandler<Tls13Result<int>, Tls13Result<IVisitable>> requestHandler = PipelineFactory2.CreateContextSourceTransform<int, IVisitable, UnitValue>(ResponseHandlers.CreateRequestHandler(logger), new IRequestHandler<Tls13Result<IVisitable>>[0]);
		requestHandler.Name = StringLookup.GetString(62264);
		byteCounter.LinkTo(countReceiver);
		receiveTask = CompletedTasks.WhenAll(new Task[]
		{
			pipeline.Completion,
			resultHandler.Completion,
			sessionResultHandler.Completion,
			sessionHandler.Completion,
			requestHandler.Completion,
			logHandler.Completion
		});
		// Inbound wiring. Both sources meet at responseHandler, whose output every later node
		// reaches through one of the two rule handlers.
		emptySource.LinkTo(responseHandler);
		chunkReader.LinkTo(responseHandler);
		// Both rules are linked to the same targets; chainedRule lists moreDataHandler last and
		// defaultRule lists it first.
		responseHandler.LinkTo(chainedRule);
		responseHandler.LinkTo(defaultRule);
		chainedRule.LinkTo(recordHandler);
		chainedRule.LinkTo(parametersReceiver);
		chainedRule.LinkTo(specHandler);
		chainedRule.LinkTo(alertHandler);
		chainedRule.LinkTo(moreDataHandler);
		defaultRule.LinkTo(moreDataHandler);
		defaultRule.LinkTo(recordHandler);
		defaultRule.LinkTo(parametersReceiver);
		defaultRule.LinkTo(specHandler);
		defaultRule.LinkTo(alertHandler);
		// Alert segments are fed back for decryption, so alertHandler and responseHandler form a
		// loop.
		alertHandler.LinkTo(responseHandler);
		parametersReceiver.LinkTo(sessionResultHandler);
		// Closes the read loop: a request for more data makes chunkReader read from the connection
		// again.
		moreDataHandler.LinkTo(chunkReader);
		// A parsed message goes either to sizeHandler, for another pass, or into the handshake
		// path through readerHandler.
		recordHandler.LinkTo(sizeHandler);
		recordHandler.LinkTo(readerHandler);
		readerHandler.LinkTo(transitionHandler);
		sizeHandler.LinkTo(emptySource);
		// Handshake path: transition, shared pending state, send, then the context receiver.
		transitionHandler.LinkTo(writerHandler);
		writerHandler.LinkTo(sendHandler);
		contextReceiver.LinkTo(sessionHandler);
		// Links back into the controller, which feeds transitionHandler, so each processed context
		// can drive the next transition.
		contextReceiver.LinkTo(pipeline);
		sendHandler.LinkTo(contextReceiver);
		specHandler.LinkTo(specReceiver);
		specReceiver.LinkTo(resultHandler);
		// All four result producers end at the channel's pipeline.
		sessionHandler.LinkTo(channel.Pipeline);
		sessionResultHandler.LinkTo(channel.Pipeline);
		resultHandler.LinkTo(channel.Pipeline);
		// Outbound wiring: encode, count bytes, receive, and turn the counts into results for the
		// channel.
		recordProcessor.LinkTo(byteCounter);
		countReceiver.LinkTo(requestHandler);
		requestHandler.LinkTo(channel.Pipeline);
		// The channel fills two constructor roles, and the controller supplies the handshake side.
		ServiceHost result = new ServiceHost(channel, channel, pipeline);
		channel.Shutdown();
		return result;
	}

	public async Task CloseAsync()
	{
		// Awaits transport disposal before setting the flag. A failed disposal propagates its
		// exception and leaves the instance usable.
		await DisposeTransportAsync().ConfigureAwait(false);
		disposed = true;
	}

	/// <summary>
	/// Override point for subclasses; the base version disposes the entry factory synchronously and
	/// returns an already completed task.
	/// </summary>
	protected virtual Task DisposeTransportAsync()
	{
		entryFactory.Dispose();
		return CompletedTasks.Completed;
	}

	/// <summary>
	/// Guards public entry points; ProcessRecord calls it before any other work.
	/// </summary>
	protected void ThrowIfDisposed()
	{
		if (disposed)
		{
			ExceptionHelpers.ThrowDisposed(GetType());
		}
	}

	/// <summary>
	/// Curried: given the target handler, it returns a sender that casts each error to
	/// Tls13Result&lt;HandshakeContext&gt; and passes it to ProcessAsync. The error callback logs
	/// the failure at Verbose level and returns a completed task instead of rethrowing.
	/// </summary>
	private static Func<IRequestHandler<Tls13Result<HandshakeContext>>, Func<Tls13Error, IExecutionContext, Task>> CreateErrorLoggingSender(ILogSink logger)
	{
		return handler => (message, context) => DelegateExtensions.CatchAsync(
			() => handler.ProcessAsync((Tls13Result<HandshakeContext>)message, context),
			error =>
			{
				LoggerExtensions.LogFormat(logger, LogLevel.Verbose, StringLookup.GetString(28292), StringLookup.GetString(62426), new object[] { error });
				return CompletedTasks.Completed;
			});
	}

	/// <summary>
	/// Maps each of ten record types to its own deserializer, all sharing one ExtensionPolicy. That
	/// policy is also given to the ParsedMessageReader that dispatches on the map.
	/// </summary>
	private static IBufferFactory CreateHandshakeReader()
	{
		ExtensionPolicy policy = new ExtensionPolicy();
		Dictionary<RecordType, IBufferFactory> source = new Dictionary<RecordType, IBufferFactory>
		{
			{
				RecordType.Certificate,
				new CertificateMessageDeserializer(policy)
			},
			{
				RecordType.CertificateRequest,
				new KeyExchangeDeserializer(policy)
			},
			{
				RecordType.CertificateVerify,
				new SimpleMessageDeserializer(policy)
			},
			{
				RecordType.ClientHello,
				new ExtensionsDeserializer(policy)
			},
			{
				RecordType.ServerHello,
				new ServerHelloReader(policy)
			},
			{
				RecordType.EncryptedExtensions,
				new ExtensionListDeserializer(policy)
			},
			{
				RecordType.EndOfEarlyData,
				new FinishedDeserializer(policy)
			},
			{
				RecordType.Finished,
				new RawMessageReader(policy)
			},
			{
				RecordType.KeyUpdate,
				new SingleValueReader(policy)
			},
			{
				RecordType.NewSessionTicket,
				new NewSessionTicketReader(policy)
			}
		};
		// Copies the map into a ConcurrentDictionary, so that one reader shared by concurrent
		// connections can do lookups on it.
		ConcurrentDictionary<RecordType, IBufferFactory> dict = new ConcurrentDictionary<RecordType, IBufferFactory>(source);
		return new ParsedMessageReader(dict, policy);
	}

	/// <summary>
	/// Error results always pass. A value passes only when it is application data with status
	/// Completed; for example, application data with any other status, or a completed message of
	/// another type, is rejected.
	/// </summary>
	private static bool ShouldReceiveParameters(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		if (result.IsError)
		{
			return true;
		}
		return result.Value.MessageType == AlertLevel.ApplicationData && result.Value.Status == HandshakeStatus.Completed;
	}
}

/// <summary>
/// Factories that all create DataflowRequestProcessor with a transform, optional filter and
/// targets. Plain variants map Tls13Result to Tls13Result, Raw variants map T0 to T1, Source
/// variants map T0 to Tls13Result, Wrapped variants map Tls13Result to T1, and Context variants
/// also receive IExecutionContext. T2 is state carried between calls through ResultBox.
/// </summary>
internal static class PipelineFactory2
{
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateTransformWithContext<T0, T1, T2>(Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	/// <summary>
	/// Adapts a stateless async transform with AdaptResultFunc into the state-carrying form, with
	/// object as the state type, then builds an unfiltered processor.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateTransform<T0, T1>(Func<Tls13Result<T0>, Task<Tls13Result<T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<Tls13Result<T0>, object, Task<ResultBox<object, Tls13Result<T1>>>> fn = HandlerFactory.AdaptResultFunc<Tls13Result<T0>, Tls13Result<T1>>(transform);
		return CreateTransformWithContext<T0, T1, object>(fn, targets);
	}

	/// <summary>
	/// Filtered versions use the predicate on each incoming Tls13Result and context to decide
	/// whether the processor handles the item.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredTransformWithContext<T0, T1, T2>(Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	/// <summary>
	/// Same adaptation as CreateTransform, but the resulting processor keeps the given filter.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredAsyncTransform<T0, T1>(Func<Tls13Result<T0>, Task<Tls13Result<T1>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<Tls13Result<T0>, object, Task<ResultBox<object, Tls13Result<T1>>>> fn = HandlerFactory.AdaptResultFunc<Tls13Result<T0>, Tls13Result<T1>>(transform);
		return CreateFilteredTransformWithContext<T0, T1, object>(fn, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateContextTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredRawTransform<T0, T1, T2>(Func<T0, T2, Task<ResultBox<T2, T1>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	/// <summary>
	/// Raw input and output; the processor wraps them in Tls13Result at its edges.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredRawAsyncTransform<T0, T1>(Func<T0, Task<T1>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<T0, object, Task<ResultBox<object, T1>>> fn = HandlerFactory.AdaptResultFunc<T0, T1>(transform);
		return CreateFilteredRawTransform<T0, T1, object>(fn, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateRawTransform<T0, T1, T2>(Func<T0, T2, Task<ResultBox<T2, T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	/// <summary>
	/// Used in ProcessRecord for emptySource and byteCounter, whose transforms take only the input
	/// value.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateRawAsyncTransform<T0, T1>(Func<T0, Task<T1>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<T0, object, Task<ResultBox<object, T1>>> fn = HandlerFactory.AdaptResultFunc<T0, T1>(transform);
		return CreateRawTransform<T0, T1, object>(fn, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateRawContextTransform<T0, T1, T2>(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredRawContextTransform<T0, T1, T2>(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateWrappedTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, Task<ResultBox<T2, T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	/// <summary>
	/// Adapts a transform that sees the wrapped input but returns a bare T1.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateWrappedAsyncTransform<T0, T1>(Func<Tls13Result<T0>, Task<T1>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<Tls13Result<T0>, object, Task<ResultBox<object, T1>>> fn = HandlerFactory.AdaptResultFunc<Tls13Result<T0>, T1>(transform);
		return CreateWrappedTransform<T0, T1, object>(fn, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredWrappedTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, Task<ResultBox<T2, T1>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredWrappedAsyncTransform<T0, T1>(Func<Tls13Result<T0>, Task<T1>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<Tls13Result<T0>, object, Task<ResultBox<object, T1>>> fn = HandlerFactory.AdaptResultFunc<Tls13Result<T0>, T1>(transform);
		return CreateFilteredWrappedTransform<T0, T1, object>(fn, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateWrappedContextTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredWrappedContextTransform<T0, T1, T2>(Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, T1>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	/// <summary>
	/// Used in ProcessRecord for chunkReader and responseHandler, whose transforms keep their own
	/// state type between calls.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateContextSourceTransform<T0, T1, T2>(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredContextSourceTransform<T0, T1, T2>(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateSourceTransform<T0, T1, T2>(Func<T0, T2, Task<ResultBox<T2, Tls13Result<T1>>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, targets);
	}

	/// <summary>
	/// Used for recordProcessor and resultHandler; the state type is fixed to object by the
	/// adaptation.
	/// </summary>
	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateSourceAsyncTransform<T0, T1>(Func<T0, Task<Tls13Result<T1>>> transform, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		Func<T0, object, Task<ResultBox<object, Tls13Result<T1>>>> fn = HandlerFactory.AdaptResultFunc<T0, Tls13Result<T1>>(transform);
		return CreateSourceTransform<T0, T1, object>(fn, targets);
	}

	public static IChainedHandler<Tls13Result<T0>, Tls13Result<T1>> CreateFilteredSourceTransform<T0, T1, T2>(Func<T0, T2, Task<ResultBox<T2, Tls13Result<T1>>>> transform, Func<Tls13Result<T0>, IExecutionContext, bool> filter, params IRequestHandler<Tls13Result<T1>>[] targets)
	{
		return new DataflowRequestProcessor<T0, T1, T2>(transform, filter, targets);
	}

	/// <summary>
	/// Pairs the async stream with the handler that receives handshake messages; in ProcessRecord
	/// these are the channel and transitionHandler.
	/// </summary>
	public static DataflowHandshakeController CreatePendingTask(IAsyncStream stream, IRequestHandler<Tls13Result<HandshakeMessage2>> handler)
	{
		return new DataflowHandshakeController(stream, handler);
	}

	/// <summary>
	/// Wraps the request pipeline description in the channel that result handlers link to through
	/// its Pipeline property.
	/// </summary>
	public static TlsDataFlowChannel CreatePipeline(RequestPipeline pipeline)
	{
		return new TlsDataFlowChannel(pipeline);
	}
}
