using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

/// <summary>
/// Implements a semaphore that allows waiting for availability asynchronously.
/// </summary>
/// <remarks>Users are responsible to call pair calls to
/// Wait<i>Async</i> and Release.</remarks>
sealed class AsyncSemaphore : IDisposable
{
    /// <summary>
    /// Never changes after construction; Release throws once the free count reaches it.
    /// </summary>
    readonly int _maximumCount;
    readonly List<TaskCompleter<object>> _waitingHandles;
    readonly Action<object?> _waitingHandleTimeoutRegistrationAction;
    readonly Action<Task, object?> _waitingHandleTimeoutRegistrationContinuationAction;
    /// <summary>
    /// Number of free entries. It is only above zero while no waiter is queued, because Release
    /// hands its entry straight to the oldest waiter instead of raising the count.
    /// </summary>
    int _currentCount;
    bool _disposed;

    /// <summary>
    /// Initializes a new instance of the AsyncSemaphore class,
    /// specifying the initial and the maximum number of entries that
    /// can be granted concurrently.
    /// </summary>
    /// <param name="initialCount">Initial number of entries. In other words,
    /// how many calls to WaitAsync will not block while
    /// there are no calls to Release. Must be not larger than
    /// <paramref name="maximumCount"/>.</param>
    /// <param name="maximumCount">Maximum number of entries that will be granted concurrently.</param>
    public AsyncSemaphore(
        int initialCount,
        int maximumCount)
    {
        // Cached in fields so each WaitAsync call does not allocate new delegates for the
        // cancellation callback and continuation.
        _waitingHandleTimeoutRegistrationContinuationAction = DisposeWaitingHandleTimeoutRegistration;
        if (maximumCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount));
        }
        if (initialCount < 0 || maximumCount < initialCount)
        {
            throw new ArgumentOutOfRangeException(nameof(initialCount));
        }
        _currentCount = initialCount;
        _maximumCount = maximumCount;
        _waitingHandles = new List<TaskCompleter<object>>();
        _waitingHandleTimeoutRegistrationAction = DisposeWaitingHandleTimeoutRegistration;
        _disposed = false;
    }

    /// <summary>
    /// Gets the current count of the semaphore.
    /// </summary>
    public int CurrentCount
    {
        get
        {
            ThrowIfDisposed();
            return _currentCount;
        }
    }

    /// <summary>
    /// Gets the MaxCount value with which the semaphore has been created.
    /// </summary>
    public int MaxCount
    {
        get
        {
            ThrowIfDisposed();
            return _maximumCount;
        }
    }

    /// <summary>
    /// Gets number of entries currently waiting on the semaphore.
    /// </summary>
    public int WaitingCount
    {
        get
        {
            ThrowIfDisposed();
            lock (_waitingHandles)
            {
                return _waitingHandles.Count;
            }
        }
    }

    /// <summary>
    /// Releases all resources used by the semaphore.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }

        lock (_waitingHandles)
        {
            // Pending waiters are cancelled oldest first. Their tasks end Canceled, never
            // RanToCompletion, so no waiter believes it got an entry.
            while (_waitingHandles.Count > 0)
            {
                TaskCompleter<object> handle = _waitingHandles[0];
                _waitingHandles.RemoveAt(0);
                handle.TrySetCanceled();
            }
        }
        // Set only after the waiters are cancelled, so ThrowIfDisposed keeps passing during the
        // loop.
        _disposed = true;
    }

    /// <summary>
    /// Asynchronously waits for the semaphore to enter the signalled state.
    /// </summary>
    /// <returns>A Task that completes when the semaphore
    /// enters a signalled state.</returns>
    public Task WaitAsync()
    {
        return WaitAsync(CancellationToken.None);
    }

    /// <summary>
    /// Asynchronously waits for the semaphore to enter the signalled state.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token to observe.</param>
    /// <returns>A Task that completes when the semaphore
    /// enters the signalled state.</returns>
    public Task WaitAsync(
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // A token that is already cancelled throws here, before any entry is taken or any waiter
        // is queued.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_waitingHandles)
        {
            // Fast path: with free entries the call returns a completed task and queues nothing.
            if (_currentCount > 0)
            {
                --_currentCount;
                return CompletedTasks.Completed;
            }
            TaskCompleter<object> handle = new TaskCompleter<object>();
            // The token's callback removes this handle from the queue and cancels its task. It
            // receives the handle as state, so it knows which waiter to drop.
            CancellationTokenRegistration cancellationRegistration =
                cancellationToken.Register(_waitingHandleTimeoutRegistrationAction, handle);
            // A token cancelled since the check above runs the callback inline during Register,
            // which has already cancelled the handle; queued, it would swallow a later Release.
            if (!handle.Task.IsCanceled)
            {
                _waitingHandles.Add(handle);
            }
            Task task = handle.Task;
            // When the wait ends in any way, the token registration is disposed, so a long-lived
            // token does not keep the handle alive.
            TaskExtensions2.ContinueWithState(task, _waitingHandleTimeoutRegistrationContinuationAction, cancellationRegistration);
            return task;
        }
    }

    /// <summary>
    /// Releases one entry the semaphore.
    /// </summary>
    /// <remarks>
    /// Do not call Release if the semaphore's count has reached its maximum.
    /// Successful returns from WaitAsync should call Release
    /// just once.
    /// </remarks>
    public void Release()
    {
        ThrowIfDisposed();
        lock (_waitingHandles)
        {
            // Checked before looking at waiters. A waiter can only exist when the count is zero,
            // so this throws only when no waiter is queued.
            if (_currentCount == _maximumCount)
            {
                throw new SemaphoreFullException();
            }
            if (_waitingHandles.Count > 0)
            {
                // FIFO: the oldest waiter gets the entry, and the count stays unchanged because
                // the entry moves directly to it.
                TaskCompleter<object> handle = _waitingHandles[0];
                _waitingHandles.RemoveAt(0);
                handle.TrySetResult(null);
            }
            else
            {
                ++_currentCount;
            }
        }
    }

    /// <summary>
    /// Returns a String that represents the current semaphore object.
    /// </summary>
    public override string ToString()
    {
        ThrowIfDisposed();
        return
            StringUtilities.Format("SingleThreadSemaphore<current={0},max={1},waiting={2}>",
                new object[] { CurrentCount, MaxCount, WaitingCount });
    }

    /// <summary>
    /// Runs on cancellation. Removing an already-released handle does nothing, and TrySetCanceled
    /// then leaves its completed task as it is.
    /// </summary>
    void DisposeWaitingHandleTimeoutRegistration(object? state)
    {
        TaskCompleter<object> taskCompletionSource = (TaskCompleter<object>)state!;
        try
        {
            bool lockAcquired = false;
            try
            {
                // The ref flag records whether the lock was actually taken, so the finally block
                // exits the monitor only when it was entered.
                Monitor.Enter(_waitingHandles, ref lockAcquired);
                _waitingHandles.Remove(taskCompletionSource);
            }
            finally
            {
                if (lockAcquired) { Monitor.Exit(_waitingHandles); }
            }
        }
        finally
        {
            // In a finally block, so the waiter's task is cancelled even if the removal throws.
            taskCompletionSource.TrySetCanceled();
        }
    }

    void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AsyncSemaphore));
        }
    }

    static void DisposeWaitingHandleTimeoutRegistration(Task task, object? state)
    {
        ((CancellationTokenRegistration)state!).Dispose();
    }
}
