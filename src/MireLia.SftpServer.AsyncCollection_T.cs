using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Implements an async collection.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
class AsyncQueue<T> : IDisposableStore<T>, IDisposable
{
    const string CouldNotAddMessage = "Could not add item to the collection.";
    const string CouldNotTakeMessage = "Could not take item from the collection.";
    readonly AsyncSemaphore _semaphore;
    readonly IProducerConsumerCollection<T> _collection;
    bool _disposed;
    Func<Task, T> _handleTaskResultHandler;

    /// <summary>
    /// Initializes a new instance of the AsyncQueue class
    /// with ConcurrentQueue as backing collection.
    /// </summary>
    public AsyncQueue()
        : this(new ConcurrentQueue<T>())
    {
    }

    /// <summary>
    /// Initializes a new instance of the AsyncQueue class.
    /// </summary>
    /// <param name="collection">IProducerConsumerCollection to use to store items.</param>
    public AsyncQueue(IProducerConsumerCollection<T> collection)
    {
        if (collection == null)
        {
            throw new ArgumentNullException(nameof(collection));
        }
        _collection = collection;
        // Counts items in the collection. It starts at 0 so takers wait until an item arrives, and
        // its maximum is effectively unbounded.
        _semaphore = new AsyncSemaphore(0, int.MaxValue);
        _disposed = false;
        _handleTaskResultHandler = HandleTaskResult;
    }

    /// <summary>
    /// Adds an item to the collection.
    /// </summary>
    /// <param name="item">Item to add.</param>
    public void Add(T item)
    {
        ThrowIfDisposed();
        DoAdd(item);
    }

    /// <summary>
    /// Adds an item to the collection asynchronously.
    /// </summary>
    /// <param name="item">Item to add.</param>
    /// <returns>Task that completes when the item has been added.</returns>
    public Task AddAsync(
        T item)
    {
        ThrowIfDisposed();
        DoAdd(item);
        return CompletedTasks.Completed;
    }

    /// <summary>
    /// Takes an item from the collection asynchronously with a cancellation token.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>Task that completes when an item has been taken from the collection.</returns>
    public Task<T> TakeAsync(
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        return DoTakeAsync(cancellationToken);
    }

    /// <summary>
    /// Copies the items of the collection to a new array.
    /// </summary>
    /// <returns>Array of items.</returns>
    public T[] ToArray()
    {
        ThrowIfDisposed();
        return _collection.ToArray();
    }

    /// <summary>
    /// Releases all resources used by the AsyncQueue.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        // Cancels pending TakeAsync calls. Items still in the collection are left there.
        _semaphore.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Throws an exception if the current object has been disposed.
    /// </summary>
    protected void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AsyncQueue<T>));
        }
    }

    Task<T> DoTakeAsync(
        CancellationToken cancellationToken)
    {
        // Each completed wait reserves exactly one item that a prior DoAdd placed in the
        // collection.
        Task task = _semaphore.WaitAsync(cancellationToken);
        // OnlyOnRanToCompletion: when the wait is canceled, either by the token or by Dispose, the
        // continuation is skipped and the returned task ends Canceled, with no item taken.
        return task.ContinueWith(_handleTaskResultHandler,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    T DoTake()
    {
        // A reservation from the semaphore normally guarantees an item. Removing items through the
        // collection directly can break that guarantee and leads to this exception.
        bool takeSucceeded = _collection.TryTake(out T item);
        if (!takeSucceeded)
        {
            throw new InvalidOperationException(CouldNotTakeMessage);
        }
        return item;
    }

    void DoAdd(
        T item)
    {
        // The item is stored before Release, so a waiter woken by Release always finds something
        // to take.
        bool addSucceeded = _collection.TryAdd(item);
        if (!addSucceeded)
        {
            throw new InvalidOperationException(CouldNotAddMessage);
        }
        _semaphore.Release();
    }

    T HandleTaskResult(Task t)
    {
        return DoTake();
    }
}
