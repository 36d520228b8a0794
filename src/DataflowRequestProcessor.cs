/*
 * Runs a step function inside a transform block whose items are Tls13Result values that carry
 * either data or an error. An input that already holds an error skips the step and becomes an
 * error result with the same state. Otherwise the retry policy from the input's context is checked
 * for completion and cancellation before the base block's processing runs. Any exception from
 * those stages is logged to the context's parent sink, reported to the policy through Fail, and
 * returned as an error result instead of being rethrown. The constructors reshape steps that take
 * or return plain values through the Adapt overloads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Rebex;

/// <summary>
/// Items flow in as Tls13Result of T0 and out as Tls13Result of T1, while T2 is a state value that
/// each call receives and passes back in its result.
/// </summary>
internal class DataflowRequestProcessor<T0, T1, T2> : TransformBlock<Tls13Result<T0>, Tls13Result<T1>, T2>
{
	#region Constants

	public const string PartialProcessingMessage = "Request processed only partially by dataflow ({0}).";
	public const string ProcessingErrorMessage = "An error occurred during processing request: {0}\n{1}";

	#endregion

	#region Constructors

	/// <summary>
	/// These four constructors hand the step straight to the base with Mode3.Multiple. Every later
	/// constructor adapts its step and chains to one of them.
	/// </summary>
	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: base(function, Mode3.Multiple, outputPattern)
	{
	}

	/// <summary>
	/// Same as above, but canUseFunction is passed on to the base together with the step.
	/// </summary>
	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> syncFunction,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: base(syncFunction, Mode3.Multiple, canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> syncFunction,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: base(syncFunction, Mode3.Multiple, canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: base(function, Mode3.Multiple, outputPattern)
	{
	}

	/// <summary>
	/// The delegate's parameter and return types decide, at compile time, which Adapt overload
	/// wraps the step.
	/// </summary>
	public DataflowRequestProcessor(
		Func<T0, T2, Task<ResultBox<T2, T1>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, Task<ResultBox<T2, T1>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, Task<ResultBox<T2, T1>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, Task<ResultBox<T2, T1>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	/// <summary>
	/// These steps already return Tls13Result of T1, so the adapter only unwraps the input and adds
	/// no success wrapping.
	/// </summary>
	public DataflowRequestProcessor(
		Func<T0, T2, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), outputPattern)
	{
	}

	public DataflowRequestProcessor(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> function,
		Func<Tls13Result<T0>, IExecutionContext, bool> canUseFunction,
		params IRequestHandler<Tls13Result<T1>>[] outputPattern)
		: this(Adapt(function), canUseFunction, outputPattern)
	{
	}

	#endregion

	/// <summary>
	/// The step's task is created before the try, and any exception is awaited out of it inside the
	/// try. The catches only ever see failures from the checked path, because ErrorResult returns a
	/// completed task.
	/// </summary>
	protected override async Task<ResultBox<T2, Tls13Result<T1>>> ProcessAsync(
		ContextValue<Tls13Result<T0>> inputData, T2 state)
	{
		ResultBox<T2, Tls13Result<T1>> result = default(ResultBox<T2, Tls13Result<T1>>);

		// The same policy object is checked in ProcessChecked, passed to the log call and failed
		// on error.
		var activeRequestContext = inputData.Context.RetryPolicy;
		var activeLogger = inputData.Context.Parent;
		// ProcessChecked is async, so the AlertException and the cancellation exception it throws
		// are stored in the returned task. They surface at the await below, not here.
		var outputTask = inputData.Value.IsError
			? ErrorResult(inputData.Value.Error, state)
			: this.ProcessChecked(inputData, state, activeRequestContext);
		// Stays null on success. A non-null value replaces whatever result held.
		Tls13Error error = null;
		try
		{
			result = await TaskExtensions2.ConfigureAwait2(outputTask, false);
		}
		catch (AlertException exception)
		{
			LogException(activeLogger, exception, activeRequestContext);

			// The exception's alerts are kept, and the exception itself is attached as an Option.
			error = new Tls13Error(exception.Alerts, (Option<Exception>)(Exception)exception, false);

			activeRequestContext.Fail(exception);
		}
		catch (ItemStateException exception)
		{
			LogException(activeLogger, exception, activeRequestContext);

			// The message and the original exception are carried into a decode-error exception.
			error = (Tls13Error)(Exception)new Tls13DecodeErrorException(exception.Message, exception);

			activeRequestContext.Fail(exception);
		}
		catch (Exception exception)
		{
			// Cancellation from ThrowIfCancellationRequested ends up in this general handler.
			LogException(activeLogger, exception, activeRequestContext);

			error = (Tls13Error)exception;

			activeRequestContext.Fail(exception);
		}

		if (error != null)
		{
			// The error result keeps the incoming state, so state passes through unchanged on
			// failure.
			result = ResultFactory.CreateValue<Tls13Result<T1>, T2>(state, MonadExtensions.ToResult<T1>(error));
		}

		return result;
	}

	private async Task<ResultBox<T2, Tls13Result<T1>>> ProcessChecked(
		ContextValue<Tls13Result<T0>> inputData, T2 state, IRetryPolicy requestContext)
	{
		// Once the policy's Completion task has finished, every later input is turned away with an
		// AlertException that carries the completion's exception.
		if (requestContext.Completion.IsCompleted)
		{
			throw new AlertException(
				StringUtilities.Format(StringLookup.GetString(62687), Name),
				requestContext.Completion.Exception);
		}

		// This runs only after the completion check, so a completed policy reports an alert rather
		// than a cancellation.
		requestContext.CancellationToken.ThrowIfCancellationRequested();
		return await TaskExtensions2.ConfigureAwait2(ProcessPartialAsync(inputData, state), false);
	}

	private static void LogException(
		ILogSink activeLogger,
		Exception exception,
		IRetryPolicy requestContext)
	{
		// Logged at Error level, with the policy and the exception passed as format arguments.
		LoggerExtensions.LogFormat(activeLogger, LogLevel.Error, StringLookup.GetString(28292),
			StringLookup.GetString(62699), requestContext, exception);
	}

	/// <summary>
	/// Builds the error result synchronously and wraps it in a finished task, so no step code runs
	/// for error inputs.
	/// </summary>
	private static Task<ResultBox<T2, Tls13Result<T1>>> ErrorResult(Tls13Error error, T2 state)
	{
		return TaskExtensions2.ToTask(
			ResultFactory.CreateValue<Tls13Result<T1>, T2>(state, MonadExtensions.ToResult<T1>(error)));
	}

	private async Task<ResultBox<T2, Tls13Result<T1>>> ProcessPartialAsync(
		ContextValue<Tls13Result<T0>> inputData, T2 state)
	{
		// Awaiting here keeps the base call inside an async method, so its exceptions also reach
		// the catches in ProcessAsync.
		return await TaskExtensions2.ConfigureAwait2(base.ProcessAsync(inputData, state), false);
	}

	// The adapters below let a step take the plain input value and give plain outputs. Error
	// inputs never reach the step (ProcessAsync turns them into error results first), so reading
	// Value is safe; plain outputs are wrapped as success results.

	private static Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<T0, T2, Task<ResultBox<T2, T1>>> function)
	{
		return (input, state) => UnwrapDataflowMessages(function(input.Value, state));
	}

	private static Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function)
	{
		return (input, state, context) => UnwrapDataflowMessages(function(input.Value, state, context));
	}

	private static Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<Tls13Result<T0>, T2, Task<ResultBox<T2, T1>>> function)
	{
		return (input, state) => UnwrapDataflowMessages(function(input, state));
	}

	private static Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, T1>>> function)
	{
		return (input, state, context) => UnwrapDataflowMessages(function(input, state, context));
	}

	private static Func<Tls13Result<T0>, T2, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<T0, T2, Task<ResultBox<T2, Tls13Result<T1>>>> function)
	{
		return (input, state) => function(input.Value, state);
	}

	private static Func<Tls13Result<T0>, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> Adapt(
		Func<T0, T2, IExecutionContext, Task<ResultBox<T2, Tls13Result<T1>>>> function)
	{
		return (input, state, context) => function(input.Value, state, context);
	}

	/// <summary>
	/// Keeps the step's Key and wraps each output value as a success. A result without a single
	/// value is treated as a sequence, and each item is wrapped separately. For example, three T1
	/// items become three success results under the same key.
	/// </summary>
	private static async Task<ResultBox<T2, Tls13Result<T1>>> UnwrapDataflowMessages(
		Task<ResultBox<T2, T1>> output)
	{
		var lastResult = await TaskExtensions2.ConfigureAwait2(output, false);

		// HasValue chooses between the single-value form and the sequence form. Sequence is read
		// only when no single value is present.
		if (!lastResult.HasValue)
		{
			return ResultFactory.CreateSequence<Tls13Result<T1>, T2>(
				lastResult.Key,
				lastResult.Sequence.Select(item => MonadExtensions.Wrap<T1>(item)));
		}

		return ResultFactory.CreateValue<Tls13Result<T1>, T2>(
			lastResult.Key,
			MonadExtensions.Wrap<T1>(lastResult.Value));
	}
}
