/*
 * Wraps a chained handler so its completion can be intercepted. Complete and Fail first settle the
 * wrapper's own CompletionSource, then either forward the signal to the inner handler or, while
 * the caller-supplied intercept flag is set, run one callback. Processing, linking, naming,
 * children and the inner Completion go straight to the inner handler. OnCompleted and ExecuteAsync
 * replay the outcome of the wrapper's own task through Complete or Fail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class FaultTolerantHandler<T> : IChainedHandler<T, UnitValue>, IRequestHandler<T>, ITreeItem
{
    private readonly IChainedHandler<T, UnitValue> inner;
    private readonly AtomicFlag startedFlag;
    private readonly Func<Task> completedCallback;
    private readonly Func<Exception, Task> failedCallback;
    /// <summary>
    /// Read on every Complete or Fail call, so its state at that moment decides between forwarding
    /// and the callbacks.
    /// </summary>
    private readonly AtomicFlag interceptFlag;
    /// <summary>
    /// Shared by Complete and Fail, so once either one sets it, the callback in the other is
    /// skipped.
    /// </summary>
    private readonly AtomicFlag callbackFlag;

    public FaultTolerantHandler(IChainedHandler<T, UnitValue> inner, Func<Task> completedCallback, Func<Exception, Task> failedCallback, AtomicFlag interceptFlag)
    {
        if (inner == null)
            throw new ArgumentNullException(StringLookup.GetString(27166));
        if (completedCallback == null)
            throw new ArgumentNullException(StringLookup.GetString(27156));
        if (failedCallback == null)
            throw new ArgumentNullException(StringLookup.GetString(27196));
        if (interceptFlag == null)
            throw new ArgumentNullException(StringLookup.GetString(27173));

        this.inner = inner;
        this.completedCallback = completedCallback;
        this.failedCallback = failedCallback;
        this.interceptFlag = interceptFlag;
        CompletionSource = new TaskCompleter<object>();
        startedFlag = new AtomicFlag();
        callbackFlag = new AtomicFlag();
    }

    public TaskCompleter<object> CompletionSource { get; private set; }

    public Task Completion2
    {
        get { return CompletionSource.Task; }
    }

    public void LinkTo(IRequestHandler<UnitValue> target)
    {
        inner.LinkTo(target);
    }

    public void Start()
    {
        if (startedFlag.TrySet())
        {
            inner.Start();
        }
    }

    public void Complete()
    {
        // Settled before a branch is chosen, so Completion2 is updated whether the signal is
        // forwarded or intercepted.
        CompletionSource.TrySetResult(null);

        if (!interceptFlag.IsSet)
        {
            inner.Complete();
            return;
        }

        if (callbackFlag.TrySet())
        {
            // Wait blocks until the callback's task ends, so Complete returns only after the
            // callback has run.
            DelegateExtensions.SwallowAsync(completedCallback).Wait();
        }
    }

    public void Fail(Exception error)
    {
        CompletionSource.TrySetException(error);

        if (!interceptFlag.IsSet)
        {
            inner.Fail(error);
            return;
        }

        if (callbackFlag.TrySet())
        {
            DelegateExtensions.SwallowAsync(() => failedCallback(error)).Wait();
        }
    }

    public Task ProcessAsync(T item, IExecutionContext context)
    {
        return inner.ProcessAsync(item, context);
    }

    public void Process(T item, IExecutionContext context)
    {
        inner.Process(item, context);
    }

    public bool TryProcess(T item, IExecutionContext context)
    {
        return inner.TryProcess(item, context);
    }

    public IEnumerable<ITreeItem> Children
    {
        get { return inner.Children; }
    }

    public string Name
    {
        get { return inner.Name; }
        set { inner.Name = value; }
    }

    public Task Completion
    {
        get { return inner.Completion; }
    }

    public void OnCompleted()
    {
        // Does nothing while the wrapper's own task is still running.
        if (!Completion2.IsCompleted)
            return;

        PropagateCompletion();
    }

    public async Task ExecuteAsync()
    {
        // Waits for the wrapper's own task through SwallowAsync, then replays its outcome.
        await DelegateExtensions.SwallowAsync(() => Completion2).ConfigureAwait(false);
        PropagateCompletion();
    }

    private void PropagateCompletion()
    {
        // A canceled task takes the same Fail path as a faulted one and passes along the task's
        // Exception.
        if (Completion2.IsFaulted || Completion2.IsCanceled)
        {
            Fail(Completion2.Exception);
            return;
        }

        Complete();
    }
}
