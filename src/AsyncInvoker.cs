using System;
using System.ComponentModel;
using System.Threading;

/// <summary>
/// Threading dispatcher.
/// </summary>
internal class AsyncInvoker {
    private readonly AsyncOperation operation;
    private bool completed;

    //
    // instance
    //

    private AsyncInvoker() {
        operation = AsyncOperationManager.CreateOperation(this);
    }

    public static AsyncInvoker Create() {
        return new AsyncInvoker();
    }

    /// <summary>
    /// A missing or plain base SynchronizationContext counts as synchronous, so callbacks run
    /// inline on the calling thread.
    /// </summary>
    private bool IsSynchronous => operation.SynchronizationContext == null || operation.SynchronizationContext.GetType() == typeof(SynchronizationContext);

    private void EnsureNotCompleted() {
        if (completed)
            throw new InvalidOperationException(StringLookup.GetString(130163));
    }

    ///<summary>
    /// Initiates the asynchronous execution of the delegate on the designated thread.
    ///</summary>
    ///<param name="forceSynchronous">If true, forces synchronous dispatch even in async dispatcher mode.</param>
    ///<param name="action">The method to invoke.</param>
    ///<param name="arg">Method arguments.</param>
    public void Run<T0>(bool forceSynchronous, Action<T0> action, T0 arg) {
        EnsureNotCompleted();
        // Run is the completing call: after it, every further Run, Post or Send throws.
        completed = true;
        if (forceSynchronous || IsSynchronous) {
            action(arg);
            return;
        }

        // PostOperationCompleted also ends the AsyncOperation, so it must be posted no more than
        // once.
        operation.PostOperationCompleted(state => action(arg), null);
    }

    ///<summary>
    /// Initiates the asynchronous execution of the delegate on the designated thread.
    ///</summary>
    ///<param name="action">The method to invoke.</param>
    ///<param name="arg">Method arguments.</param>
    public void Post<T0>(Action<T0> action, T0 arg) {
        EnsureNotCompleted();
        if (IsSynchronous) {
            action(arg);
            return;
        }

        operation.Post(state => action(arg), null);
    }

    ///<summary>
    /// Performs synchronous dispatch.
    ///</summary>
    ///<param name="action">The method to invoke.</param>
    ///<param name="arg">Method arguments.</param>
    public void Send<T0>(Action<T0> action, T0 arg) {
        EnsureNotCompleted();
        if (IsSynchronous) {
            action(arg);
            return;
        }

        // Send blocks until the callback has run on the context's thread; an exception from the
        // callback propagates to the caller.
        var doneEvent = new ManualResetEvent(false);
        try {
            operation.SynchronizationContext.Send(state => {
                action(arg);
                doneEvent.Set();
            }, null);
            doneEvent.WaitOne();
        } finally {
            doneEvent.Close();
        }
    }
}
