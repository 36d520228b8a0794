/*
 * Builds pipeline handlers from delegates. Action-only handlers become TaskHandler instances with
 * no output. Transforms become TransformBlock instances that send results to the given targets.
 * The shorter overloads fill in Mode3.Default, and transforms without state or context are adapted
 * by AdaptResultFunc into the state-passing shape TransformBlock takes. Two more helpers build a
 * logging handler and a lazily created handler.
 */
using System;
using System.Threading.Tasks;

internal static class HandlerFactory
{
    /// <summary>
    /// Passed by AdaptResultFunc as the first argument to ResultFactory.CreateValue for every
    /// adapted transform result.
    /// </summary>
    private static readonly object lockObject = new object();

    /// <summary>
    /// The base builder for actions: the item goes to the action, and no predicate is given, so
    /// TaskHandler accepts every item.
    /// </summary>
    public static IChainedHandler<T, UnitValue> CreateHandler<T>(Func<T, Task> action, Mode3 mode)
    {
        return new TaskHandler<T>(action, mode);
    }

    /// <summary>
    /// Here the predicate also receives the execution context. The overload below takes a predicate
    /// that sees only the item.
    /// </summary>
    public static IChainedHandler<T, UnitValue> CreateHandler<T>(Func<T, Task> action, Func<T, IExecutionContext, bool> predicate, Mode3 mode)
    {
        return new TaskHandler<T>(action, mode, predicate);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler<T>(Func<T, Task> action, Mode3 mode, Func<T, bool> predicate)
    {
        return new TaskHandler<T>(action, mode, predicate);
    }

    /// <summary>
    /// The CreateHandler2 form takes an action that also receives the execution context, so it can
    /// read per-item context values.
    /// </summary>
    public static IChainedHandler<T, UnitValue> CreateHandler2<T>(Func<T, IExecutionContext, Task> action, Mode3 mode)
    {
        return new TaskHandler<T>(action, mode);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler2<T>(Func<T, IExecutionContext, Task> action, Mode3 mode, Func<T, bool> predicate)
    {
        return new TaskHandler<T>(action, mode, predicate);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler3<T>(Func<T, IExecutionContext, Task> action, Mode3 mode, Func<T, IExecutionContext, bool> predicate)
    {
        return new TaskHandler<T>(action, mode, predicate);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler4<T>(Func<T, Task> action, Mode3 mode, Func<T, IExecutionContext, bool> predicate)
    {
        return new TaskHandler<T>(action, mode, predicate);
    }

    /// <summary>
    /// From here on, every overload without a mode parameter forwards to a matching overload above
    /// with Mode3.Default.
    /// </summary>
    public static IChainedHandler<T, UnitValue> CreateHandler<T>(Func<T, Task> action)
    {
        return CreateHandler<T>(action, Mode3.Default);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler<T>(Func<T, Task> action, Func<T, IExecutionContext, bool> predicate)
    {
        return CreateHandler<T>(action, predicate, Mode3.Default);
    }

    /// <summary>
    /// This overload is called CreateHandler2 but routes to the CreateHandler form with an
    /// item-only predicate. A caller must pick the overload by its parameter list, not by its
    /// suffix.
    /// </summary>
    public static IChainedHandler<T, UnitValue> CreateHandler2<T>(Func<T, Task> action, Func<T, bool> predicate)
    {
        return CreateHandler<T>(action, Mode3.Default, predicate);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler2<T>(Func<T, IExecutionContext, Task> action)
    {
        return CreateHandler2<T>(action, Mode3.Default);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler3<T>(Func<T, IExecutionContext, Task> action, Func<T, bool> predicate)
    {
        return CreateHandler2<T>(action, Mode3.Default, predicate);
    }

    public static IChainedHandler<T, UnitValue> CreateHandler4<T>(Func<T, IExecutionContext, Task> action, Func<T, IExecutionContext, bool> predicate)
    {
        return CreateHandler3<T>(action, Mode3.Default, predicate);
    }

    /// <summary>
    /// A transform gets each item and a TState value, and returns a ResultBox that carries both
    /// TState and the output. The block hands the output to every handler in targets.
    /// </summary>
    public static IChainedHandler<T, TOutput> CreateChain<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, targets);
    }

    /// <summary>
    /// Turns a plain item-to-output transform into the state-passing form and builds it with TState
    /// fixed to object.
    /// </summary>
    public static IChainedHandler<T, TOutput> CreateChain2<T, TOutput>(Func<T, Task<TOutput>> transform, Mode3 mode, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain<T, TOutput, object>(adapted, mode, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain2<T, TOutput>(Func<T, Task<TOutput>> transform, Mode3 mode, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain<T, TOutput, object>(adapted, mode, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain3<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain4<T, TOutput>(Func<T, Task<TOutput>> transform, Mode3 mode, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain3<T, TOutput, object>(adapted, mode, predicate, targets);
    }

    /// <summary>
    /// This form's transform also receives the execution context, so it can read per-item context
    /// values.
    /// </summary>
    public static IChainedHandler<T, TOutput> CreateChain3<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain5<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain6<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, Mode3 mode, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, mode, predicate, targets);
    }

    /// <summary>
    /// With no mode argument, the block is built directly with Mode3.Default instead of forwarding
    /// to the overload above.
    /// </summary>
    public static IChainedHandler<T, TOutput> CreateChain<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain2<T, TOutput>(Func<T, Task<TOutput>> transform, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain<T, TOutput, object>(adapted, Mode3.Default, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain2<T, TOutput>(Func<T, Task<TOutput>> transform, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain<T, TOutput, object>(adapted, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain3<T, TOutput, TState>(Func<T, TState, Task<ResultBox<TState, TOutput>>> transform, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain4<T, TOutput>(Func<T, Task<TOutput>> transform, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        Func<T, object, Task<ResultBox<object, TOutput>>> adapted = AdaptResultFunc<T, TOutput>(transform);
        return CreateChain3<T, TOutput, object>(adapted, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain3<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain5<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, Func<T, IExecutionContext, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, predicate, targets);
    }

    public static IChainedHandler<T, TOutput> CreateChain6<T, TOutput, TState>(Func<T, TState, IExecutionContext, Task<ResultBox<TState, TOutput>>> transform, Func<T, bool> predicate, params IRequestHandler<TOutput>[] targets)
    {
        return new TransformBlock<T, TOutput, TState>(transform, Mode3.Default, predicate, targets);
    }

    /// <summary>
    /// Builds an action handler that writes each item's text to the given sink at debug level and
    /// reports a finished task for every item.
    /// </summary>
    public static IChainedHandler<object, UnitValue> CreateLoggingHandler(ILogSink logger)
    {
        return CreateHandler<object>(item =>
        {
            try
            {
                // The ToString call runs inside try, so a null item, which throws
                // NullReferenceException here, is written at error level as the exception text
                // instead.
                logger.Write(Rebex.LogLevel.Debug, StringLookup.GetString(28292), item.ToString());
            }
            catch (Exception ex)
            {
                logger.Write(Rebex.LogLevel.Error, StringLookup.GetString(28292), ex.ToString());
            }
            // The write happens synchronously, so the handler returns an already finished task
            // instead of starting new work.
            return CompletedTasks.Completed;
        });
    }

    /// <summary>
    /// Defers building the real handler until the proxy reads the Lazy's Value.
    /// </summary>
    public static IChainedHandler<T, TOutput> CreateLazyHandler<T, TOutput>(Lazy<IChainedHandler<T, TOutput>> handler)
    {
        return new LazyNodeProxy<T, TOutput>(handler);
    }

    public static IChainedHandler<T, TOutput> CreateLazyHandler<T, TOutput>(Func<IChainedHandler<T, TOutput>> factory)
    {
        if (factory == null)
            throw new ArgumentNullException(StringLookup.GetString(27501));

        // With the default Lazy mode, the factory runs only once, even when several threads read
        // Value at the same time.
        return new LazyNodeProxy<T, TOutput>(new Lazy<IChainedHandler<T, TOutput>>(factory));
    }

    /// <summary>
    /// The returned function ignores its state argument. Each call awaits the transform and boxes
    /// its output together with lockObject, so callers of the object-state chain overloads never
    /// supply or see state.
    /// </summary>
    internal static Func<T, object, Task<ResultBox<object, TOutput>>> AdaptResultFunc<T, TOutput>(Func<T, Task<TOutput>> transform)
    {
        return async (item, state) =>
        {
            // ConfigureAwait(false) lets the boxing step continue on any thread instead of the
            // captured context.
            TOutput result = await transform(item).ConfigureAwait(false);
            return ResultFactory.CreateValue<TOutput, object>(lockObject, result);
        };
    }
}
