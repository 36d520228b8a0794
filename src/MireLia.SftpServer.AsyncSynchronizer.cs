using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

/// <summary>
/// Provides a locking scheme for asynchronous methods.
/// </summary>
class TaskRunner : IDisposable
{
    /// <summary>
    /// Tail of the chain. Each caller swaps in its own task and awaits the previous one, so work
    /// runs in call order.
    /// </summary>
    Task _serializedWorker = CompletedTasks.Completed;
    readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    async Task<TaskCompletionSource<object?>> AcquireSerializationAsync()
    {
        _cancellationTokenSource.Token.ThrowIfCancellationRequested();
        var workerResult = new TaskCompletionSource<object?>();
        // The swap is atomic, so two concurrent callers never both chain onto the same
        // predecessor.
        Task oldSerializedWorker = Interlocked.Exchange(ref _serializedWorker, workerResult.Task);
        try
        {
            // Any exception or cancellation from the previous worker is swallowed. A failing
            // worker is reported to its own caller and does not block later ones.
            await TaskExtensions2.ConfigureAwait(oldSerializedWorker, false);
        }
        catch
        {
        }
        // After Dispose, this caller's slot is marked canceled so the next caller in the chain is
        // released rather than left waiting.
        ThrowIfCanceled(workerResult);
        return workerResult;
    }

    void ThrowIfCanceled(TaskCompletionSource<object?> workerResult)
    {
        bool cancelled = _cancellationTokenSource.IsCancellationRequested;
        // The slot is cancelled before the throw, because the caller's finally block is never
        // reached.
        if (cancelled) { workerResult.SetCanceled(); }
        _cancellationTokenSource.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Serializes the worker task.
    /// </summary>
    /// <param name="workerProvider">Worker provider.</param>
    /// <param name="additionalWork">Additional work to execute after the worker.</param>
    /// <returns>Serialized task.</returns>
    public async Task RunAsync(
        Func<Task> workerProvider,
        Action<Task>? additionalWork = null)
    {
        var workerResult = await TaskExtensions2.ConfigureAwait2(AcquireSerializationAsync(), false);
        try
        {
            Task workerTask = workerProvider();
            await TaskExtensions2.ConfigureAwait(workerTask, false);
            additionalWork?.Invoke(workerTask);
        }
        finally
        {
            // In a finally block, so the next queued worker starts even if this worker or
            // additionalWork throws.
            workerResult.SetResult(null);
        }
    }

    /// <summary>
    /// Serializes the worker result.
    /// </summary>
    /// <typeparam name="T">Result type.</typeparam>
    /// <param name="workerProvider">Worker provider.</param>
    /// <param name="additionalWork">Additional work to execute after the worker.</param>
    /// <returns>Serialized task.</returns>
    public async Task<T> RunAsync2<T>(
        Func<Task<T>> workerProvider,
        Action<Task<T>>? additionalWork = null)
    {
        var workerResult = await AcquireSerializationAsync();
        try
        {
            Task<T> workerTask = workerProvider();
            await TaskExtensions2.ConfigureAwait2(workerTask, false);
            additionalWork?.Invoke(workerTask);
            // The task has already completed successfully at this point, so Result does not block.
            return workerTask.Result;
        }
        finally
        {
            workerResult.SetResult(null);
        }
    }

    /// <summary>
    /// Releases the resources used by the TaskRunner class.
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
    }
}
