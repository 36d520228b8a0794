/*
 * Extension methods for blocking waits, LINQ-style composition, continuations on the default
 * scheduler, and wrapping a task with a timeout or cancellation token. Blocking waits unwrap an
 * AggregateException to its inner exception and then require a RanToCompletion status. The timeout
 * wrappers race the source task against a CompletedTasks.Delay task: both continuations target one
 * TaskCompletionSource whose AsyncState holds the CancellationTokenSource, and the Try* completion
 * calls let the first to finish win. The cancellation wrappers race the source task against a
 * token registration in the same way.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

[System.Diagnostics.DebuggerStepThrough]
internal static class TaskExtensions2
{
    /// <summary>
    /// Handler delegates are created once and stored here, so each WithTimeout2 call passes the
    /// same instances instead of allocating new ones.
    /// </summary>
    private static readonly Action<Task, object> SourceCompletedHandler = CompleteFromSource;
    private static readonly Action<Task, object> TimeoutElapsedHandler = FailOnTimeout;

    public static TaskAwaiter GetAwaiter(this Task task)
    {
        return new TaskAwaiter(task, true);
    }

    public static ResultTaskAwaiter<T> GetAwaiter2<T>(this Task<T> task)
    {
        return new ResultTaskAwaiter<T>(task, true);
    }

    public static VoidAwaiter ConfigureAwait(this Task task, bool continueOnCapturedContext)
    {
        return new VoidAwaiter(task, continueOnCapturedContext);
    }

    public static ResultAwaiter<T> ConfigureAwait2<T>(this Task<T> task, bool continueOnCapturedContext)
    {
        return new ResultAwaiter<T>(task, continueOnCapturedContext);
    }

    /// <summary>
    /// Blocks until the task ends, so a fault surfaces as its inner exception rather than as an
    /// AggregateException around it.
    /// </summary>
    public static T GetResult<T>(this Task<T> task)
    {
        WaitUnwrapped(task);
        return task.Result;
    }

    /// <summary>
    /// On timeout this returns false with default(T), and the task keeps running; a faulted task
    /// still throws through TryWait instead of returning false.
    /// </summary>
    public static bool TryGetResult<T>(this Task<T> task, int millisecondsTimeout, out T result)
    {
        if (!TryWait(task, millisecondsTimeout))
        {
            result = default(T);
            return false;
        }
        result = task.Result;
        return true;
    }

    /// <summary>
    /// The AggregateException is unwrapped to its first inner exception, or kept as is if that is
    /// null, before being handed to ExceptionRethrower. EnsureRanToCompletion is reached only if
    /// the wait or that call returns normally.
    /// </summary>
    public static void WaitUnwrapped(this Task task)
    {
        try
        {
            task.Wait();
        }
        catch (AggregateException ex)
        {
            ExceptionRethrower.RethrowPreservingStack(ex.InnerException ?? ex);
        }
        EnsureRanToCompletion(task);
    }

    /// <summary>
    /// A false return from Wait means only that the time ran out, so it returns false without
    /// checking status; only a finished wait goes on to the status check.
    /// </summary>
    public static bool TryWait(this Task task, int millisecondsTimeout)
    {
        try
        {
            if (!task.Wait(millisecondsTimeout))
            {
                return false;
            }
        }
        catch (AggregateException ex)
        {
            ExceptionRethrower.RethrowPreservingStack(ex.InnerException ?? ex);
        }
        EnsureRanToCompletion(task);
        return true;
    }

    public static Task ContinueWithAction(this Task task, Action<Task> action)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (action == null)
            throw new ArgumentNullException(StringLookup.GetString(125552));
        return ContinueOnDefaultScheduler(task, action, CancellationToken.None, TaskContinuationOptions.None);
    }

    //Object arg
    public static Task ContinueWithState(this Task task, Action<Task, object> action, object arg)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (action == null)
            throw new ArgumentNullException(StringLookup.GetString(125552));
        return task.ContinueWith(t => action(t, arg), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    //Func
    public static Task<T> ContinueWithResult<T>(this Task task, Func<Task, T> func)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (func == null)
            throw new ArgumentNullException(StringLookup.GetString(125552));
        return ContinueOnDefaultScheduler<T>(task, func, CancellationToken.None, TaskContinuationOptions.None);
    }

    //Continue with 2 types
    public static Task<S> ContinueWithTaskResult<T, S>(this Task<T> task, Func<Task<T>, S> func)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (func == null)
            throw new ArgumentNullException(StringLookup.GetString(125552));
        return ContinueOnDefaultScheduler<T, S>(task, func, CancellationToken.None, TaskContinuationOptions.None);
    }

    public static Task<T> ToTask<T>(this T value)
    {
        return CompletedTasks.FromResult<T>(value);
    }

    /// <summary>
    /// Unlike WaitUnwrapped, this throws the first inner exception directly and does no status
    /// check after a normal wait.
    /// </summary>
    public static void WaitFirstException(this Task task)
    {
        try
        {
            task.Wait();
        }
        catch (AggregateException ex)
        {
            throw ex.InnerExceptions.First();
        }
    }

    /// <summary>
    /// The null checks sit in this non-async wrapper so that bad arguments throw at call time;
    /// inside the async method they would be stored in the returned task instead.
    /// </summary>
    public static Task<S> Select<T, S>(this Task<T> source, Func<T, S> selector)
    {
        if (source == null)
            throw new ArgumentNullException(StringLookup.GetString(125914));
        if (selector == null)
            throw new ArgumentNullException(StringLookup.GetString(128074));
        return SelectAfterAwait(source, selector);
    }

    /// <summary>
    /// A fault in source propagates out of the await, so selector runs only on a successful result.
    /// </summary>
    public static async Task<S> SelectAfterAwait<T, S>(this Task<T> source, Func<T, S> selector)
    {
        return selector(await source.ConfigureAwait2(false));
    }

    public static Task<S> SelectMany<T, S>(this Task<T> source, Func<T, Task<S>> selector)
    {
        if (source == null)
            throw new ArgumentNullException(StringLookup.GetString(125914));
        if (selector == null)
            throw new ArgumentNullException(StringLookup.GetString(128127));
        return SelectManyAfterAwait(source, selector);
    }

    /// <summary>
    /// The task that selector returns is awaited too, so the result is the inner task's value, not
    /// a nested task.
    /// </summary>
    public static async Task<S> SelectManyAfterAwait<T, S>(this Task<T> source, Func<T, Task<S>> selector)
    {
        var value = await source.ConfigureAwait2(false);
        return await selector(value).ConfigureAwait2(false);
    }

    /// <summary>
    /// For example, with source yielding 2, a binder giving a task of 3 and a resultSelector that
    /// adds them, the inner SelectMany gets 3, wraps 2 + 3 = 5 with ToTask, and the outer one
    /// flattens it to a Task of 5.
    /// </summary>
    public static Task<R> SelectManyWithResult<T, S, R>(this Task<T> source, Func<T, Task<S>> binder, Func<T, S, R> resultSelector)
    {
        if (source == null)
            throw new ArgumentNullException(StringLookup.GetString(125914));
        if (binder == null)
            throw new ArgumentNullException(StringLookup.GetString(128127));
        if (resultSelector == null)
            throw new ArgumentNullException(StringLookup.GetString(128112));
        return SelectMany<T, R>(source, value => SelectMany<S, R>(binder(value), inner => ToTask(resultSelector(value, inner))));
    }

    public static Task<S> Bind<T, S>(this Task<T> source, Func<T, Task<S>> binder)
    {
        return SelectMany<T, S>(source, binder);
    }

    /// <summary>
    /// An already completed task is returned unchanged, so no delay is started for it.
    /// </summary>
    public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (task.IsCompleted)
        {
            return task;
        }

        // The token source is passed as the completion source's state, which makes it the
        // Task.AsyncState that the handlers read back to cancel the delay.
        var timeoutCancellationTokenSource = new CancellationTokenSource();
        var completionSource = new TaskCompletionSource<T>(timeoutCancellationTokenSource);
        // When the source finishes first, this handler copies its outcome into the completion
        // source and then cancels the delay's token.
        ContinueWithState(task, TimeoutHandlers<T>.CancelHandler, completionSource);

        var onlyOn = CompletedTasks.Delay((int)timeout.TotalMilliseconds, timeoutCancellationTokenSource.Token);

        // When the delay finishes first, this handler sets a TimeoutException; a delay that ends
        // canceled is ignored.
        ContinueWithState(onlyOn, TimeoutHandlers<T>.TimeoutHandler, completionSource);

        return completionSource.Task;
    }

    // Non-generic ( no value returned )
    public static Task WithTimeout2(this Task task, TimeSpan timeout)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (task.IsCompleted)
        {
            return task;
        }

        var timeoutCancellationTokenSource = new CancellationTokenSource();
        var completionSource = new TaskCompletionSource<object>(timeoutCancellationTokenSource);
        ContinueWithState(task, SourceCompletedHandler, completionSource);

        var onlyOn = CompletedTasks.Delay((int)timeout.TotalMilliseconds, timeoutCancellationTokenSource.Token);

        ContinueWithState(onlyOn, TimeoutElapsedHandler, completionSource);

        return completionSource.Task;
    }

    //Task timeout overload with int
    public static Task<T> WithTimeout<T>(this Task<T> task, int timeout)
    {
        // -1 passes the check and, through the TimeSpan, reaches Delay as -1 ms; for example 2500
        // becomes a 2.5 s TimeSpan and then the int 2500 again after truncating TotalMilliseconds.
        if (timeout < -1)
            throw new ArgumentOutOfRangeException(StringLookup.GetString(128097));
        var timeSpan = new TimeSpan(0, 0, 0, 0, timeout);
        return WithTimeout<T>(task, timeSpan);
    }

    //Task(non-generic) timeout overload with int
    public static Task WithTimeout2(this Task task, int timeout)
    {
        if (timeout < -1)
            throw new ArgumentOutOfRangeException(StringLookup.GetString(128097));
        var timeSpan = new TimeSpan(0, 0, 0, 0, timeout);
        return WithTimeout2(task, timeSpan);
    }

    //Cancellation Token
    public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (task.IsCompleted)
        {
            return task;
        }
        // With no token to observe there is nothing to race, so the original task is returned.
        if (cancellationToken.Equals(CancellationToken.None))
        {
            return task;
        }
        // An already canceled token throws OperationCanceledException here, at call time, rather
        // than producing a canceled task.
        cancellationToken.ThrowIfCancellationRequested();

        var completionSource = new TaskCompletionSource<T>();
        // Cancellation only cancels the returned task; the source task itself keeps running.
        var cancelRegistration = cancellationToken.Register(() => completionSource.TrySetCanceled());
        ContinueWithTaskResult<T, UnitValue>(task, t =>
        {
            // The registration is disposed first so a token canceled later no longer calls back
            // into the completion source.
            cancelRegistration.Dispose();
            TaskCompletionSourceExtensions.TryCompleteFromTaskResult<T, T>(completionSource, t);
            return UnitValue.Instance;
        });

        return completionSource.Task;
    }

    public static Task WithCancellation2(this Task task, CancellationToken cancellationToken)
    {
        if (task == null)
            throw new ArgumentNullException(StringLookup.GetString(58665));
        if (task.IsCompleted)
        {
            return task;
        }
        if (cancellationToken.Equals(CancellationToken.None))
        {
            return task;
        }
        cancellationToken.ThrowIfCancellationRequested();

        var completionSource = new TaskCompletionSource<object>();
        var cancelRegistration = cancellationToken.Register(() => completionSource.TrySetCanceled());
        ContinueWithAction(task, t =>
        {
            cancelRegistration.Dispose();
            TaskCompletionSourceExtensions.TryCompleteFromTask(completionSource, t);
        });

        return completionSource.Task;
    }

    private static Task ContinueOnDefaultScheduler(Task task, Action<Task> action, CancellationToken ct, TaskContinuationOptions options)
    {
        return task.ContinueWith(action, ct, options, TaskScheduler.Default);
    }

    private static Task<T> ContinueOnDefaultScheduler<T>(Task task, Func<Task, T> func, CancellationToken ct, TaskContinuationOptions options)
    {
        return task.ContinueWith<T>(func, ct, options, TaskScheduler.Default);
    }

    private static Task<S> ContinueOnDefaultScheduler<T, S>(Task<T> task, Func<Task<T>, S> func, CancellationToken ct, TaskContinuationOptions options)
    {
        return task.ContinueWith<S>(func, ct, options, TaskScheduler.Default);
    }

    /// <summary>
    /// The exception message is a looked-up string with the actual status appended.
    /// </summary>
    private static void EnsureRanToCompletion(this Task task)
    {
        if (task.Status != TaskStatus.RanToCompletion)
        {
            throw new InvalidOperationException(string.Concat(StringLookup.GetString(128020), task.Status));
        }
    }

    /// <summary>
    /// Runs as the source-task continuation in WithTimeout2: it reads the token source from the
    /// completion source's AsyncState, copies the task's outcome, then cancels the pending delay.
    /// </summary>
    private static void CompleteFromSource(Task task, object state)
    {
        TaskCompletionSource<object> objToComplete = null;
        try
        {
            objToComplete = (TaskCompletionSource<object>)state;
            var cancelTokenSource = (CancellationTokenSource)objToComplete.Task.AsyncState;
            TaskCompletionSourceExtensions.TryCompleteFromTask(objToComplete, task);
            cancelTokenSource.Cancel(false);
        }
        catch (Exception ex)
        {
            if (objToComplete != null)
                objToComplete.SetException(ex);
        }
    }

    /// <summary>
    /// Runs as the delay continuation: a canceled delay means the source already won, so only an
    /// uncanceled delay sets the TimeoutException, and TrySetException leaves an already set result
    /// in place.
    /// </summary>
    private static void FailOnTimeout(Task task, object state)
    {
        TaskCompletionSource<object> objToComplete = null;
        try
        {
            objToComplete = (TaskCompletionSource<object>)state;
            if (!task.IsCanceled)
            {
                objToComplete.TrySetException(new TimeoutException());
            }
        }
        catch (Exception ex)
        {
            objToComplete.TrySetException(ex);
        }
    }

    /// <summary>
    /// Generic versions of the handlers, kept in a nested generic class so each T gets its own pair
    /// of cached delegates.
    /// </summary>
    private static class TimeoutHandlers<T>
    {
        public static readonly Action<Task, object> CancelHandler = CompleteFromSource;
        public static readonly Action<Task, object> TimeoutHandler = FailOnTimeout;

        private static void CompleteFromSource(Task task, object state)
        {
            TaskCompletionSource<T> objToComplete = null;
            try
            {
                // The task passed here is the Task<T> the continuation was registered on, so the
                // cast through object gives back its typed form.
                var source = (Task<T>)(object)task;
                objToComplete = (TaskCompletionSource<T>)state;
                var cancelTokenSource = (CancellationTokenSource)objToComplete.Task.AsyncState;
                TaskCompletionSourceExtensions.TryCompleteFromTaskResult<T, T>(objToComplete, source);
                cancelTokenSource.Cancel(false);
            }
            catch (Exception ex)
            {
                objToComplete.TrySetException(ex);
            }
        }

        private static void FailOnTimeout(Task task, object state)
        {
            TaskCompletionSource<T> objToComplete = null;
            try
            {
                objToComplete = (TaskCompletionSource<T>)state;
                if (!task.IsCanceled)
                {
                    objToComplete.TrySetException(new TimeoutException());
                }
            }
            catch (Exception ex)
            {
                objToComplete.TrySetException(ex);
            }
        }
    }
}
