/*
 * Provides an awaitable mutual-exclusion lock over an AsyncSemaphore, plus a factory that builds a
 * fixed provider description. LockAsync waits on the semaphore and hands back a disposable
 * releaser, and disposing it releases the semaphore, so each acquisition should be matched by one
 * dispose. When the wait finishes at once, a shared pre-built releaser is returned instead of
 * allocating one.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class OptionsFactory
{
    public static ProviderInfo Create()
    {
        return new ProviderInfo(Feature.Sftp, StringLookup.GetString(45193), 7356, StringLookup.GetString(45246), StringLookup.GetString(45238), Stage.Release);
    }
}

internal class AsyncLock
{
    public const string AsyncWaitFailedMessage = "Async wait failed.";
    public const int DefaultCount = 1;

    private readonly AsyncSemaphore _semaphore;
    private readonly Task<IDisposable> _completedReleaser;

    public AsyncLock()
    {
        _semaphore = new AsyncSemaphore(1, 1);
        _completedReleaser = CompletedTasks.FromResult<IDisposable>(new Releaser(_semaphore, true));
    }

    public Task<IDisposable> LockAsync(CancellationToken cancellationToken)
    {
        Task wait = _semaphore.WaitAsync(cancellationToken);
        // Checking before IsCompleted means a wait that is already canceled or faulted throws
        // SemaphoreException instead of handing out a releaser.
        ThrowIfFailed(wait);
        if (wait.IsCompleted)
        {
            return _completedReleaser;
        }
        // Otherwise the releaser is produced when the wait finishes, and OnWaitCompleted checks it
        // for failure again.
        return TaskExtensions2.ContinueWithResult<IDisposable>(wait, new Func<Task, IDisposable>(OnWaitCompleted));
    }

    public Task<IDisposable> LockAsync()
    {
        return LockAsync(CancellationToken.None);
    }

    private static void ThrowIfFailed(Task task)
    {
        if (task.IsCanceled || task.IsFaulted)
        {
            throw new SemaphoreException(StringLookup.GetString(45225), task.Exception);
        }
    }

    private IDisposable OnWaitCompleted(Task task)
    {
        ThrowIfFailed(task);
        return new Releaser(_semaphore, false);
    }

    private class Releaser : IDisposable
    {
        private readonly AsyncSemaphore _semaphore;
        private readonly bool _completedSynchronously;

        public Releaser(AsyncSemaphore semaphore, bool completedSynchronously)
        {
            if (semaphore == null)
            {
                throw new ArgumentNullException(StringLookup.GetString(45398));
            }
            _semaphore = semaphore;
            _completedSynchronously = completedSynchronously;
        }

        /// <summary>
        /// Releases on every call, so disposing the same releaser twice releases twice.
        /// </summary>
        public void Dispose()
        {
            _semaphore.Release();
        }
    }
}
