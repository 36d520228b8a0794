using System;
using System.Threading.Tasks;

/// <summary>
/// Everything a TLS 1.3 data-flow channel is built from: its id, the heads of its receive, send and
/// notification chains, the task that ends with the rest of the pipeline, the context factory, the
/// error sender, the configuration and the logger.
/// </summary>
internal class RequestPipeline
{
	public RequestPipeline(int channelId, IRequestHandler<Tls13Result<EntryCollector>> receives, IRequestHandler<Tls13Result<ChunkWriter>> sends, IRequestHandler<object> notifications, Func<Task> startHandler, Func<IRetryPolicy, IExecutionContext> contextFactory, Func<Tls13Error, IExecutionContext, Task> errorHandler, Tls13Configuration configuration, ILogSink logger)
	{
		Limit = channelId;
		Sources = receives;
		Filters = sends;
		Tags = notifications;
		StartHandler = startHandler;
		ResponseFactory = contextFactory;
		Handler = errorHandler;
		Scheduler = configuration;
		Options = logger;
	}

	/// <summary>
	/// The id of the channel.
	/// </summary>
	public int Limit { get; private set; }

	/// <summary>
	/// Takes the channel's receive requests.
	/// </summary>
	public IRequestHandler<Tls13Result<EntryCollector>> Sources { get; private set; }

	/// <summary>
	/// Takes the channel's outgoing records.
	/// </summary>
	public IRequestHandler<Tls13Result<ChunkWriter>> Filters { get; private set; }

	/// <summary>
	/// Takes a copy of every request, for logging.
	/// </summary>
	public IRequestHandler<object> Tags { get; private set; }

	/// <summary>
	/// Returns the task that ends once the rest of the pipeline has ended.
	/// </summary>
	public Func<Task> StartHandler { get; private set; }

	/// <summary>
	/// Creates the execution context of one operation.
	/// </summary>
	public Func<IRetryPolicy, IExecutionContext> ResponseFactory { get; private set; }

	/// <summary>
	/// Passes an error on to the handshake.
	/// </summary>
	public Func<Tls13Error, IExecutionContext, Task> Handler { get; private set; }

	public Tls13Configuration Scheduler { get; private set; }

	public ILogSink Options { get; private set; }
}
