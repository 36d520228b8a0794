#pragma warning disable 1591

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Support non-API methods.
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
internal static class TaskCompletionSourceExtensions
{
    /// <summary>
    /// This exception message matches the one for the corresponding exception
    /// thrown by <see cref="System.Threading.Tasks.TaskCompletionSource{T}"/>.
    /// </summary>
    public const string AlreadyCompletedMessage = "An attempt was made to transition a task to a final state when it had already completed.";

    #region static Vocabulary

    private const int MillisecondsTimeout = 1;

    /// <summary>
    /// Mapping of task id to counter of pending transitions of that task.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, int> s_waiters = new System.Collections.Concurrent.ConcurrentDictionary<int, int>();

    /// <summary>
    /// Adds the first pending transition of a task.
    /// </summary>
    private static readonly Func<int, int> s_addWaiter = AddWaiterShim;

    /// <summary>
    /// Counts one more pending transition of a task.
    /// </summary>
    private static readonly Func<int, int, int> s_updateWaiter = UpdateWaiterShim;

    /// <summary>
    /// Executes a queued transition.
    /// </summary>
    private static readonly WaitCallback s_waitCallback = WaitCallbackShim;

    #endregion

    #region SetResult methods

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="result">The result to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    /// <returns><c>true</c> if the operation was successful; <c>false</c> if the operation was unsuccessful or the
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> was already in one of the three final states:
    /// <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see>,
    /// <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see>, or
    /// <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see>.</returns>
    public static bool TryComplete<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, T0 result)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        return TaskSetStatus(TransitionBase.CreateResultTransition(source, result), throwIfNotQueued: false);
    }

    /// <summary>
    /// Sets the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="result">The result to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    public static void Complete<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, T0 result)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        TaskSetStatus(TransitionBase.CreateResultSetTransition(source, result), throwIfNotQueued: true);
    }

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="exception">The exception to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    /// <returns><c>true</c> if the operation was successful; <c>false</c> if the operation was unsuccessful or the
    /// underlying <see cref="System.Threading.Tasks.Task{TResult}"/> was already in one of the three final states:
    /// <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see>,
    /// <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see>, or
    /// <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see>.</returns>
    public static bool TryFail<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Exception exception)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        return TaskSetStatus(TransitionBase.CreateExceptionTransition(source, exception), throwIfNotQueued: false);
    }

    /// <summary>
    /// Sets the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see> state.
    /// </summary>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="exception">The exception to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    public static void Fail<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Exception exception)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        TaskSetStatus(TransitionBase.CreateExceptionSetTransition(source, exception), throwIfNotQueued: true);
    }

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="exceptions">The collection of exceptions to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    /// <returns><c>true</c> if the operation was successful; <c>false</c> if the operation was unsuccessful or the
    /// underlying <see cref="System.Threading.Tasks.Task{TResult}"/> was already in one of the three final states:
    /// <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see>,
    /// <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see>, or
    /// <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see>.</returns>
    public static bool TryFailAll<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Collections.Generic.IEnumerable<System.Exception> exceptions)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        return TaskSetStatus(TransitionBase.CreateExceptionsTransition(source, exceptions), throwIfNotQueued: false);
    }

    /// <summary>
    /// Sets the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see> state.
    /// </summary>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="exceptions">The collection of exceptions to bind to this <see cref="System.Threading.Tasks.Task{TResult}"/>.</param>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    public static void FailAll<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Collections.Generic.IEnumerable<System.Exception> exceptions)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        TaskSetStatus(TransitionBase.CreateExceptionsSetTransition(source, exceptions), throwIfNotQueued: true);
    }

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <returns><c>true</c> if the operation was successful; <c>false</c> if the operation was unsuccessful or the
    /// underlying <see cref="System.Threading.Tasks.Task{TResult}"/> was already in one of the three final states:
    /// <see cref="System.Threading.Tasks.TaskStatus.RanToCompletion">RanToCompletion</see>,
    /// <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see>, or
    /// <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see>.</returns>
    public static bool TryCancel<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        return TaskSetStatus(TransitionBase.CreateCancelTransition(source), throwIfNotQueued: false);
    }

    /// <summary>
    /// Sets the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see> state.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    public static void Cancel<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125903));
        TaskSetStatus(TransitionBase.CreateCancelSetTransition(source), throwIfNotQueued: true);
    }

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the final state of the given completed task.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <typeparam name="T1">The type of <see cref="System.Threading.Tasks.Task{TResult}"/> with which to unwrap.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="task">The task with which to unwrap.</param>
    public static void TryCompleteFromTaskResult<T0, T1>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Threading.Tasks.Task<T1> task) where T1 : T0
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125946));
        if (task is null) throw new ArgumentNullException(StringLookup.GetString(125914));
        // The task must already be in a final state, so reading Result below never blocks.
        if (!task.IsCompleted) throw new ArgumentException(StringLookup.GetString(125914));

        // A faulted or canceled task transfers its state, and nothing more happens in that case.
        if (source.TrySetFromTask(task)) return;

        // The task ran to completion. Its result converts to T0 because T1 derives from T0.
        // TrySetResult leaves a source that is already final unchanged.
        source.TrySetResult(task.Result);
    }

    /// <summary>
    /// Attempts to transition the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>
    /// into the final state of the given completed task.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="task">The task with which to unwrap.</param>
    public static void TryCompleteFromTask<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Threading.Tasks.Task task)
    {
        if (source is null) throw new ArgumentNullException(StringLookup.GetString(125946));
        if (task is null) throw new ArgumentNullException(StringLookup.GetString(125914));
        if (!task.IsCompleted) throw new ArgumentException(StringLookup.GetString(125914));

        if (source.TrySetFromTask(task)) return;

        // A non-generic task carries no value, so the source completes with default(T0). That is
        // null for reference types and zero for numbers.
        source.TrySetResult(default);
    }

    /// <summary>
    /// Transfers the <see cref="System.Threading.Tasks.TaskStatus.Faulted">Faulted</see> or
    /// <see cref="System.Threading.Tasks.TaskStatus.Canceled">Canceled</see> state of the given task
    /// to the underlying <see cref="System.Threading.Tasks.Task{TResult}"/>.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="source">The <see cref="System.Threading.Tasks.TaskCompletionSource{TResult}"/>
    /// with which operation should be performed.</param>
    /// <param name="task">The task to set statuswith.</param>
    /// <returns><c>true</c> if the given task faulted or was canceled; otherwise <c>false</c>.</returns>
    private static bool TrySetFromTask<T0>(this System.Threading.Tasks.TaskCompletionSource<T0> source, System.Threading.Tasks.Task task)
    {
        // Transfer the task's status to the TCS
        if (task.IsFaulted)
        {
            // Passing InnerExceptions keeps the source from wrapping the task's AggregateException
            // inside a second one.
            source.TrySetException(task.Exception.InnerExceptions);
            return true;
        }

        // Checked after IsFaulted. A completed task is in exactly one final state, so the order
        // only decides which branch is tested first.
        if (task.IsCanceled)
        {
            source.TrySetCanceled();
            return true;
        }

        // False means the task ran to completion, and the caller still has to set a result.
        return false;
    }

    #endregion

    /// <summary>
    /// Queues the transition on the thread pool when it is the first pending transition of its
    /// not yet completed task, and waits until the underlying <see cref="System.Threading.Tasks.Task{TResult}"/> completes.
    /// </summary>
    /// <typeparam name="T0">The specific type of the result the underlying
    /// <see cref="System.Threading.Tasks.Task{TResult}"/> will be completed with.</typeparam>
    /// <param name="transition">The transition to perform.</param>
    /// <param name="throwIfNotQueued">A flag indicating whether a transition that could not be queued is an error.</param>
    /// <returns><c>true</c> if the transition was queued; otherwise <c>false</c>.</returns>
    private static bool TaskSetStatus<T0>(PooledTransition<T0> transition, bool throwIfNotQueued)
    {
        var source = transition.TaskSource;
        var taskId = source.Task.Id;

        // Counts the callers that are finishing the same task at once, keyed by the task id. The
        // first caller stores 1 and each later caller raises the count by one. For example, three
        // concurrent finishers of one pending task see 1, 2 and 3.
        var callerCount = s_waiters.AddOrUpdate(taskId, s_addWaiter, s_updateWaiter);

        // Only the first caller, and only while the task is still pending, hands its transition to
        // the thread pool. Every other caller waits on the task without ever executing its own
        // transition.
        var forceAsync = callerCount == 1 && !source.Task.IsCompleted;

        try
        {
            // The transition runs on a pool thread while this thread blocks in the Wait call
            // below. On a Windows Forms UI thread that means the UI stays blocked until the task
            // reaches a final state, whoever completes it.
            if (forceAsync) ThreadPoolQueue.QueueWorkItem(s_waitCallback, transition);

            // Note, 'source.Task.Wait()' may throw.
            source.Task.Wait();
        }
        catch (Exception x)
        {
            // Waiting on a faulted or canceled task throws an AggregateException. Catching it here
            // keeps Fail, FailAll and Cancel from rethrowing the very state they set. Any other
            // exception from the wait is swallowed the same way.
            ObserveException(x);
        }
        finally
        {
            // A caller returns its transition to the pool unless it was queued. A queued transition
            // is returned by the pool thread after it runs.
            // Pooling resets the item, so the transition must not be read after this point.
            if (!forceAsync) transition.ReturnToPool();

            // Only the caller that counted 1 removes the entry. Later callers leave it as it is.
            // After removal, the next finisher of the same task starts again at 1.
            if (callerCount == 1) s_waiters.TryRemove(taskId, out _);
        }

        // True means this caller was the one that queued its transition. The result of running it
        // on the pool thread is not reported back.
        if (forceAsync) return true;

        // A mandatory finisher that was not first, or that found the task already completed,
        // throws. For example, with counts 1, 2 and 3 where the third call is Complete, the first
        // returns true, a TryComplete at 2 returns false and Complete at 3 throws.
        if (throwIfNotQueued) throw new InvalidOperationException(StringLookup.GetString(125942));

        // Try variants report a lost race as false instead of throwing.
        return false;
    }

    /// <summary>
    /// Observes an exception thrown while waiting for the task.
    /// </summary>
    /// <param name="exception">Exception to observe.</param>
    private static void ObserveException(Exception exception)
    {
        // Leave empty.
    }

    /// <summary>
    /// The waiter delegates and callback are cached in static fields, so AddOrUpdate and
    /// QueueWorkItem do not allocate a new delegate on each call. Under contention AddOrUpdate may
    /// invoke these more than once, so they must stay free of side effects.
    /// </summary>
    private static int AddWaiterShim(int key)
    {
        return 1;
    }

    /// <summary>
    /// The count only grows while the entry exists. The entry is dropped by the caller that saw 1.
    /// </summary>
    private static int UpdateWaiterShim(int key, int count)
    {
        return count + 1;
    }

    /// <summary>
    /// The queued state is always the PooledTransition passed in by TaskSetStatus. The return value
    /// of TryExecute is discarded here.
    /// </summary>
    private static void WaitCallbackShim(object state)
    {
        var transition = (TransitionBase)state;
        try
        {
            transition.TryExecute();
        }
        catch (Exception x)
        {
            // Faults the task so that waiting callers are released.
            transition.TryFault(x);
        }
        finally
        {
            transition.ReturnToPool();
        }
    }

    /// <summary>
    /// Base of a pending transition of a task completion source into a final state.
    /// </summary>
    private abstract class TransitionBase
    {
        /// <summary>
        /// Capacity of the transition pool.
        /// </summary>
        protected const int DefaultPoolCapacity = 10;

        public abstract bool TryExecute();

        public abstract bool TryFault(Exception exception);

        public abstract void Reset();

        public abstract void ReturnToPool();

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateResultTransition<T0>(TaskCompletionSource<T0> source, T0 result)
        {
            // Result is stored before Kind. Kind alone selects which captured field TryExecute
            // reads.
            var o = NewShim(source);
            o.Result = result;
            o.Kind = TransitionKind.TrySetResult;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateResultSetTransition<T0>(TaskCompletionSource<T0> source, T0 result)
        {
            var o = NewShim(source);
            o.Result = result;
            o.Kind = TransitionKind.SetResult;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateExceptionTransition<T0>(TaskCompletionSource<T0> source, Exception exception)
        {
            // Exception is stored unvalidated. A null value surfaces from TaskCompletionSource
            // when the transition runs.
            var o = NewShim(source);
            o.Exception = exception;
            o.Kind = TransitionKind.TrySetException;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateExceptionSetTransition<T0>(TaskCompletionSource<T0> source, Exception exception)
        {
            var o = NewShim(source);
            o.Exception = exception;
            o.Kind = TransitionKind.SetException;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateExceptionsTransition<T0>(TaskCompletionSource<T0> source, System.Collections.Generic.IEnumerable<Exception> exceptions)
        {
            // The sequence is stored as given and enumerated only when the transition runs on the
            // pool thread.
            var o = NewShim(source);
            o.Exceptions = exceptions;
            o.Kind = TransitionKind.TrySetExceptions;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateExceptionsSetTransition<T0>(TaskCompletionSource<T0> source, System.Collections.Generic.IEnumerable<Exception> exceptions)
        {
            var o = NewShim(source);
            o.Exceptions = exceptions;
            o.Kind = TransitionKind.SetExceptions;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateCancelTransition<T0>(TaskCompletionSource<T0> source)
        {
            var o = NewShim(source);
            o.Kind = TransitionKind.TrySetCanceled;
            return o;
        }

        /// <summary>
        /// Shim factory (constructor).
        /// </summary>
        public static PooledTransition<T0> CreateCancelSetTransition<T0>(TaskCompletionSource<T0> source)
        {
            var o = NewShim(source);
            o.Kind = TransitionKind.SetCanceled;
            return o;
        }

        /// <summary>
        /// Common shim factory (constructor).
        /// </summary>
        /// <param name="tcs">Task completion source.</param>
        private static PooledTransition<T0> NewShim<T0>(TaskCompletionSource<T0> tcs)
        {
            // The item comes from a per-T0 pool of capacity DefaultPoolCapacity. Its fields were
            // cleared by Reset when it was returned, so each factory sets only what its Kind
            // needs.
            var o = PooledTransition<T0>.Pool.Take();
            o.TaskSource = tcs;
            return o;
        }

        /// <summary>
        /// Operation ID.
        /// </summary>
        public enum TransitionKind
        {
            /// <summary>
            /// None is the state of a reset or freshly created transition. Executing it throws.
            /// </summary>
            None = 0,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.TryComplete{T0}(TaskCompletionSource{T0}, T0)"/>.
            /// </summary>
            TrySetResult = 1,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.Complete{T0}(TaskCompletionSource{T0}, T0)"/>.
            /// </summary>
            SetResult = 2,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.TryFail{T0}(TaskCompletionSource{T0}, Exception)"/>.
            /// </summary>
            TrySetException = 3,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.Fail{T0}(TaskCompletionSource{T0}, Exception)"/>.
            /// </summary>
            SetException = 4,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.TryFailAll{T0}(TaskCompletionSource{T0}, System.Collections.Generic.IEnumerable{Exception})"/>.
            /// </summary>
            TrySetExceptions = 5,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.FailAll{T0}(TaskCompletionSource{T0}, System.Collections.Generic.IEnumerable{Exception})"/>.
            /// </summary>
            SetExceptions = 6,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.TryCancel{T0}(TaskCompletionSource{T0})"/>.
            /// </summary>
            TrySetCanceled = 7,

            /// <summary>
            /// Call from <see cref="TaskCompletionSourceExtensions.Cancel{T0}(TaskCompletionSource{T0})"/>.
            /// </summary>
            SetCanceled = 8,
        }
    }

    /// <summary>
    /// Pooled transition of a task completion source.
    /// </summary>
    private class PooledTransition<T0> : TransitionBase
    {
        #region static Vocabulary

        /// <summary>
        /// Shim factory.
        /// </summary>
        private static readonly FuncPool<PooledTransition<T0>> s_storage =
            new FuncPool<PooledTransition<T0>>(DefaultPoolCapacity, () => new PooledTransition<T0>(), item => item.Reset(), item => { });

        /// <summary>
        /// Pool of transitions.
        /// </summary>
        public static FuncPool<PooledTransition<T0>> Pool
        {
            // Shared by all callers for this T0. Items taken from it must be returned exactly once
            // through ReturnToPool.
            get { return s_storage; }
        }

        #endregion

        /// <summary>
        /// Task completion source.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<T0> TaskSource { get; set; }

        /// <summary>
        /// Task result.
        /// </summary>
        public T0 Result { get; set; }

        /// <summary>
        /// Operation ID.
        /// </summary>
        public TransitionKind Kind { get; set; }

        /// <summary>
        /// Captured exception.
        /// </summary>
        public System.Exception Exception { get; set; }

        /// <summary>
        /// Captured exceptions.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Exception> Exceptions { get; set; }

        /// <summary>
        /// Runs on the pool thread. It reads the fields captured by the factory, so those fields
        /// must stay untouched until the task completes.
        /// </summary>
        public override bool TryExecute()
        {
            switch (this.Kind)
            {
                case TransitionKind.TrySetResult:
                    // Try variants report whether this call moved the task into its final state.
                    return this.TaskSource.TrySetResult(this.Result);

                case TransitionKind.SetResult:
                    {
                        // Set variants either succeed or throw InvalidOperationException when the
                        // task is already final. Returning false only satisfies the signature.
                        this.TaskSource.SetResult(this.Result);
                        return false;
                    }

                case TransitionKind.TrySetException:
                    return this.TaskSource.TrySetException(this.Exception);

                case TransitionKind.SetException:
                    this.TaskSource.SetException(this.Exception);
                    return false;

                case TransitionKind.TrySetExceptions:
                    return this.TaskSource.TrySetException(this.Exceptions);

                case TransitionKind.SetExceptions:
                    this.TaskSource.SetException(this.Exceptions);
                    return false;

                case TransitionKind.TrySetCanceled:
                    return this.TaskSource.TrySetCanceled();

                case TransitionKind.SetCanceled:
                    this.TaskSource.SetCanceled();
                    return false;

                default:
                    // Reached for TransitionKind.None or any unlisted value, for example a
                    // transition that was reset before it ran.
                    throw new InvalidOperationException(StringLookup.GetString(128093));
            }
        }

        public override bool TryFault(Exception exception)
        {
            return this.TaskSource.TrySetException(exception);
        }

        public override void Reset()
        {
            // Clears references so a pooled item does not keep a completion source, result or
            // exceptions alive. The pool calls this through its reset delegate when an item comes
            // back.
            this.Kind = TransitionKind.None;
            this.Result = default;
            this.TaskSource = null;
            this.Exception = null;
            this.Exceptions = null;
        }

        public override void ReturnToPool()
        {
            // After this call the item may be handed to another caller at once, so this instance
            // must not be used again.
            s_storage.Return(this);
        }
    }
}

#pragma warning restore
