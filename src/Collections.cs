/*
 * Declares small contracts: a disposable store that adds items and takes them asynchronously with
 * cancellation, a read-only indexed list, a segment visitor and a generic service lookup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal interface IDisposableStore<T> : IDisposable
{
    void Add(T item);

    Task AddAsync(T item);

    Task<T> TakeAsync(CancellationToken cancellationToken);

    T[] ToArray();
}

internal interface IIndexedList<T>
{
    T this[int index] { get; }

    int Count { get; }
}

internal interface ByteSource<T>
{
    void ForEachSegment(Action<ArraySegment<T>> action);
}

internal interface IFactory
{
    T GetService<T>() where T : class;
}
