using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Placeholder context whose Add calls discard their input, which always reports IsDone and never
/// IsRunning, and whose operation is never completed.
/// </summary>
internal class EmptyTransferContext : IExecutionContext {
    public const int Unset = -1;
    public const string NoneKey = "none";

    private static readonly EmptyTransferContext EmptyInstance = new EmptyTransferContext();

    public EmptyTransferContext() {
        Status = -1;
        Description = StringLookup.GetString(27622);
        Options = NullLogger.Instance;
        TaskCompleter<int> completer = new TaskCompleter<int>();
        // Capacity and length are -1 and the delay defaults to -1 ms; the cancellation source is
        // never cancelled here.
        Operation = new TransferOperation(default(DelayKind), Segment<byte>.Empty, completer, -1, -1, CancellationToken.None, new CancellationTokenSource());
        IsClosed = false;
    }

    public static EmptyTransferContext Empty { get { return EmptyInstance; } }

    public void Add(ValueDescriptor value) {
    }

    public void Add(ITreeItem owner, object value) {
    }

    public string Describe() {
        return StringLookup.GetString(27622);
    }

    public int Status { get; private set; }

    public string Description { get; private set; }

    public ILogSink Options { get; private set; }

    public IRetryPolicy Operation { get; private set; }

    public bool IsClosed { get; private set; }

    public ConcurrentDictionary<object, object> Properties3 {
        // Accessing the property bag throws, so callers must not assume every context offers one.
        get { throw new InvalidOperationException(); }
    }

    public IEnumerable<ValueDescriptor> Items {
        get { return Enumerable.Empty<ValueDescriptor>(); }
    }

    public bool IsRunning { get { return false; } }

    public bool IsDone { get { return true; } }
}
