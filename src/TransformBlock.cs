/*
 * Adapts an async per-item transform to the dispatcher base. Every constructor funnels into the
 * first one, which hands filter, continuation options and dependency handlers to the base and
 * keeps the iterator. For each item, ProcessAsync unpacks the value and its context and calls the
 * iterator with the current state, returning the ResultBox it yields.
 */
using System;
using System.Threading.Tasks;

internal class TransformBlock<T0, T1, T2> : MessageDispatcher2<T0, T1, T2> {
    private readonly Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> anyNextIterator;

    /// <summary>
    /// The null checks run after the base constructor has already received filter, so the base sees
    /// a null filter before this throws.
    /// </summary>
    public TransformBlock(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, Func<T0, IExecutionContext, bool> filter, params IRequestHandler<T1>[] dependencies) : base(filter, continuationOptions, dependencies) {
        if (iterator == null)
            throw new ArgumentNullException(StringLookup.GetString(27489));
        
        if (filter == null)
            throw new ArgumentNullException(StringLookup.GetString(27256));

        this.anyNextIterator = iterator;
    }

    /// <summary>
    /// The shorter forms adapt an iterator that takes no context, a filter that takes no context, or
    /// no filter at all, which accepts every item.
    /// </summary>
    public TransformBlock(Func<T0, T2, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, params IRequestHandler<T1>[] dependencies) : this(WithContext(iterator), continuationOptions, AcceptAll, dependencies) {
    }

    public TransformBlock(Func<T0, T2, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, Func<T0, IExecutionContext, bool> filter, params IRequestHandler<T1>[] dependencies) : this(WithContext(iterator), continuationOptions, filter, dependencies) {
    }

    public TransformBlock(Func<T0, T2, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, Func<T0, bool> filter, params IRequestHandler<T1>[] dependencies) : this(WithContext(iterator), continuationOptions, WithContext(filter), dependencies) {
    }

    public TransformBlock(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, params IRequestHandler<T1>[] dependencies) : this(iterator, continuationOptions, AcceptAll, dependencies) {
    }

    public TransformBlock(Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> iterator, Mode3 continuationOptions, Func<T0, bool> filter, params IRequestHandler<T1>[] dependencies) : this(iterator, continuationOptions, WithContext(filter), dependencies) {
    }

    /// <summary>
    /// The iterator receives the context carried with the item, not one held by the block.
    /// </summary>
    protected override async Task<ResultBox<T2, T1>> ProcessAsync(ContextValue<T0> context, T2 state) {
        return await TaskExtensions2.ConfigureAwait2(anyNextIterator(context.Value, state, context.Context), false);
    }

    /// <summary>
    /// Default filter for the overloads that take none; it ignores both arguments.
    /// </summary>
    private static bool AcceptAll(T0 item, IExecutionContext context) {
        return true;
    }

    /// <summary>
    /// A null stays null, so the constructor still rejects it.
    /// </summary>
    private static Func<T0, T2, IExecutionContext, Task<ResultBox<T2, T1>>> WithContext(Func<T0, T2, Task<ResultBox<T2, T1>>> iterator) {
        if (iterator == null)
            return null;

        // The adapted iterator drops the context argument.
        return (item, state, context) => iterator(item, state);
    }

    private static Func<T0, IExecutionContext, bool> WithContext(Func<T0, bool> filter) {
        if (filter == null)
            return null;

        // Likewise, the adapted filter ignores the context.
        return (item, context) => filter(item);
    }
}
