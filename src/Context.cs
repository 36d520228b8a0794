/*
 * Tracks one transfer's outcome and bookkeeping. A task completer receives the recorded result,
 * exception or cancellation. A lazily created error list drives ShouldRetry. An active counter has
 * its high-water mark kept separately. Counter changes go through GetDelay, IncrementActive and
 * NextAttempt, but only the first two raise the mark that Attempt reads. ContextValue pairs a
 * value with the execution context it travels in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class TransferOperation : IRetryPolicy {
    public const int StateStarted = 1;
    public const int StateNotStarted = -1;

    /// <summary>
    /// Shared sentinel used only as the comparand in ReadErrors. It is never stored, so m_Errors
    /// stays null until Fail runs.
    /// </summary>
    private static readonly SynchronizedList<Exception> NoErrors = new SynchronizedList<Exception>();

    private readonly Option<TaskCompleter<int>> m_CounterView;
    private readonly TaskCompleter<int> m_Completer;
    /// <summary>
    /// Null until the first Fail; once set, the same list is kept.
    /// </summary>
    private SynchronizedList<Exception> m_Errors;
    /// <summary>
    /// High-water mark of m_ActiveCount, seeded from the initial count of 1.
    /// </summary>
    private int m_CompletionState;
    private int m_ActiveCount;

    public TransferOperation(DelayKind source, Segment<byte> stream, int capacity, int length, CancellationTokenSource cancellationSource)
        : this(source, stream, new TaskCompleter<int>(), capacity, length, CancellationToken.None, cancellationSource) {
    }

    public TransferOperation(DelayKind source, Segment<byte> stream, TaskCompleter<int> completer, int capacity, int length, CancellationToken cancellationToken, CancellationTokenSource cancellationSource)
        : this(source, stream, completer, capacity, length, cancellationToken, cancellationSource, -1) {
    }

    /// <summary>
    /// A delayMilliseconds of -1 is the smallest accepted value and is what both shorter
    /// constructors pass. cancellationSource is required, while a null completer is replaced by a
    /// fresh one.
    /// </summary>
    public TransferOperation(DelayKind source, Segment<byte> stream, TaskCompleter<int> completer, int capacity, int length, CancellationToken cancellationToken, CancellationTokenSource cancellationSource, int delayMilliseconds) {
        if (cancellationSource == null)
            throw new ArgumentNullException(StringLookup.GetString(27411));

        if (delayMilliseconds < -1)
            throw new ArgumentOutOfRangeException(StringLookup.GetString(27399));

        Source = source;
        Stream = stream;
        m_Completer = completer ?? new TaskCompleter<int>();
        m_CounterView = (Option<TaskCompleter<int>>)m_Completer;
        MaxAttempts = capacity;
        Length3 = length;
        CancellationToken = cancellationToken;
        Completion = m_Completer.Task;
        // The count starts at 1 and the mark is copied from it, so Attempt reads 1 before any
        // counter call.
        m_ActiveCount = 1;
        m_CompletionState = m_ActiveCount;
        CancellationSource = cancellationSource;
        Delay = TimeSpan.FromMilliseconds(delayMilliseconds);
    }

    public int MaxAttempts { get; private set; }

    public Option<TaskCompleter<int>> CounterView { get { return m_CounterView; } }

    public CancellationTokenSource CancellationSource { get; private set; }

    public virtual Option<Exception> FirstError {
        get { return (Option<Exception>)Errors.FirstOrDefault(); }
    }

    public TimeSpan Delay { get; private set; }

    public IEnumerable<Exception> Errors {
        get {
            var err = ReadErrors();
            if (err == null)
                return Enumerable.Empty<Exception>();

            return err.ToArray();
        }
    }

    public int Attempt {
        get {
            // Compare-exchanging -1 with -1 changes nothing and returns the current value, giving
            // an atomic read.
            return Interlocked.CompareExchange(ref m_CompletionState, -1, -1);
        }
    }

    public DelayKind Source { get; private set; }

    public CancellationToken CancellationToken { get; private set; }

    public long Length3 { get; private set; }

    public virtual Task<int> Completion { get; private set; }

    public Segment<byte> Stream { get; private set; }

    public bool CanRead { get { return Stream.IsNull; } }

    public int ActiveCount { get { return Interlocked.CompareExchange(ref m_ActiveCount, -1, -1); } }

    public virtual void Record(Either<Exception, int> result) {
        // Match sends an exception to RecordError and a value to RecordResult; the bool they
        // return is discarded.
        result.Match<bool>(RecordError, RecordResult);
    }

    public virtual void Record(Exception error) {
        m_Completer.TrySetException(error);
    }

    public void Record(int result) {
        m_Completer.TrySetResult(result);
    }

    /// <summary>
    /// Reset completes the task as canceled rather than clearing state; collected errors and
    /// counters stay as they are.
    /// </summary>
    public virtual void Reset() {
        m_Completer.TrySetCanceled();
    }

    /// <summary>
    /// Fail collects an error without completing the task, so an outcome still has to be recorded
    /// separately.
    /// </summary>
    public virtual void Fail(Exception error) {
        if (error == null)
            throw new ArgumentNullException(StringLookup.GetString(27451));

        // Threads may race to create the list; the CAS keeps the first one installed, so every Add
        // lands in the same list.
        Interlocked.CompareExchange(ref m_Errors, new SynchronizedList<Exception>(), null);
        m_Errors.Add(error);
    }

    /// <summary>
    /// Returns true as soon as any Fail has run, whatever the error.
    /// </summary>
    public virtual bool ShouldRetry() {
        var err = ReadErrors();
        return err != null;
    }

    /// <summary>
    /// Adds count, which may be negative, to the active counter and raises the mark if the new
    /// total exceeds it. For example, 1 plus 3 gives 4 and lifts a mark of 1 to 4.
    /// </summary>
    public int GetDelay(int count) {
        int value = Interlocked.Add(ref m_ActiveCount, count);
        UpdateCompletionState(value);
        return value;
    }

    /// <summary>
    /// Decrements without touching the mark, so Attempt keeps the highest count seen.
    /// </summary>
    public int NextAttempt() {
        return Interlocked.Decrement(ref m_ActiveCount);
    }

    public int IncrementActive() {
        int value = Interlocked.Increment(ref m_ActiveCount);
        UpdateCompletionState(value);
        return value;
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(27441), new object[] { Length3, Source, MaxAttempts, Completion.IsCompleted });
    }

    public void Begin() {
        OnBegin();
    }

    public void End() {
        OnEnd();
    }

    protected virtual void OnEnd() {
    }

    protected virtual void OnBegin() {
    }

    /// <summary>
    /// Compare-exchange against the never-stored sentinel leaves the field unchanged and returns it
    /// atomically, or null when no error was recorded.
    /// </summary>
    private SynchronizedList<Exception> ReadErrors() {
        return Interlocked.CompareExchange(ref m_Errors, NoErrors, NoErrors);
    }

    /// <summary>
    /// Lock-free max that retries the CAS until the stored mark is at least value. With mark 3 and
    /// value 5, the CAS from 3 to 5 succeeds; if another thread stored 6 first, the loop reads 6
    /// and returns.
    /// </summary>
    private void UpdateCompletionState(int value) {
        int current = Attempt;
        while (true) {
            if (current > value)
                return;

            int previous = Interlocked.CompareExchange(ref m_CompletionState, value, current);
            if (previous == current)
                return;

            current = previous;
        }
    }

    private bool RecordError(Exception error) {
        return m_Completer.TrySetException(error);
    }

    private bool RecordResult(int result) {
        return m_Completer.TrySetResult(result);
    }
}

/// <summary>
/// Only the constructor sets _initialized, so default(ContextValue) reports IsInitialized false.
/// </summary>
internal struct ContextValue<T0> {
    private readonly IExecutionContext _context;
    private readonly T0 _value;
    private readonly bool _initialized;

    public ContextValue(IExecutionContext context, T0 value) {
        if (context == null)
            throw new ArgumentNullException(StringLookup.GetString(29816));

        // The object cast rejects null references and empty nullables; a non-nullable value type
        // always passes.
        if ((object)value == null)
            throw new ArgumentNullException(StringLookup.GetString(29800));

        _context = context;
        _value = value;
        _initialized = true;
    }

    public bool IsInitialized { get { return _initialized; } }
    public IExecutionContext Context { get { return _context; } }
    public T0 Value { get { return _value; } }
}
