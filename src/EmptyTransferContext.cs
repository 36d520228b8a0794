/*
 * Supplies a shared do-nothing execution context for places with no real one. It logs to the null
 * logger, reports itself disabled, has no entries, and exposes a TransferOperation built from
 * placeholder values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Placeholder context whose Add calls discard their input, which always reports IsReady and never
/// IsCompleted, and whose operation is never completed.
/// </summary>
internal class EmptyTransferContext : IExecutionContext {
    public const int Unset = -1;
    public const string NoneKey = "none";

    private static readonly EmptyTransferContext EmptyInstance = new EmptyTransferContext();

    public EmptyTransferContext() {
        // Id uses the same -1 as Unset.
        Id = -1;
        Label = StringLookup.GetString(27622);
        Parent = NullLogger.Instance;
        TaskCompleter<int> completer = new TaskCompleter<int>();
        // Capacity and length are -1, and the completer stays local to this constructor, so the
        // operation's Completion task stays pending.
        RetryPolicy = new TransferOperation(default(DelayKind), Segment<byte>.Empty, completer, -1, -1, CancellationToken.None, new CancellationTokenSource());
        IsEnabled = false;
    }

    /// <summary>
    /// Shared instance; the public constructor can still build more, each with its own operation.
    /// </summary>
    public static EmptyTransferContext Empty { get { return EmptyInstance; } }

    public void Add(ValueDescriptor value) {
    }

    public void Add(ITreeItem owner, object value) {
    }

    public string Describe() {
        return StringLookup.GetString(27622);
    }

    public int Id { get; private set; }

    public string Label { get; private set; }

    public ILogSink Parent { get; private set; }

    public IRetryPolicy RetryPolicy { get; private set; }

    public bool IsEnabled { get; private set; }

    public ConcurrentDictionary<object, object> Properties {
        // Any access throws, so code handed this context cannot use Properties.
        get { throw new InvalidOperationException(); }
    }

    public IEnumerable<ValueDescriptor> Entries {
        get { return Enumerable.Empty<ValueDescriptor>(); }
    }

    public bool IsCompleted { get { return false; } }

    public bool IsReady { get { return true; } }
}
