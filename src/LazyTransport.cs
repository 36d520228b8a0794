/*
 * Holds a connection that is built from the supplied factory only when first needed, then forwards
 * reads, closing and disposing to it. Both read methods and ForceCreate trigger construction,
 * while IsInnerCreated reports whether it has happened. The options decide whether disposing or
 * closing an unbuilt connection builds it first.
 */
using System;
using System.Threading.Tasks;

internal class LazyTransport: IConnection, IAsyncReader, IAsyncSource, IFlushable, IDisposable, IClosable {
    private readonly ConnectionOptions flags;

    public bool IsInnerCreated {
        get { return this.lazy.IsValueCreated; }
    }

    public LazyTransport(Func<IConnection> func): this(func, ConnectionOptions.None) {
    }

    public LazyTransport(Func<IConnection> func, ConnectionOptions flags) {
        if (func == null)
            throw new ArgumentNullException(nameof(func));

        // A Lazy given only a factory is thread-safe in execution and publication. Concurrent
        // first users therefore share one connection, and an exception thrown by the factory is
        // cached and rethrown on every later access.
        this.lazy = new Lazy<IConnection>(func);
        this.flags = flags;
    }

    public void Dispose() {
        // With NoDelay set, Dispose and CloseAsync build the connection just to dispose or
        // close it; otherwise an unbuilt connection is skipped.
        if (!this.lazy.IsValueCreated && !this.IsWriteDisabled())
            return;

        this.lazy.Value.Dispose();
    }

    public Task CloseAsync() {
        if (!this.lazy.IsValueCreated && !this.IsWriteDisabled())
            return CompletedTasks.Completed;

        return ((IClosable)this.lazy.Value).CloseAsync();
    }

    public Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer) {
        return ((IAsyncSource)this.lazy.Value).ReadSegmentAsync2(buffer);
    }

    public Task<int> ReadSegmentAsync(ArraySegment<byte> buffer) {
        return ((IAsyncReader)this.lazy.Value).ReadSegmentAsync(buffer);
    }

    public Task CloseAsync2()
    {
        // CloseAsync2 ignores NoDelay and never builds the connection.
        if (!this.lazy.IsValueCreated)
            return CompletedTasks.Completed;

        return ((IAsyncReader)this.lazy.Value).CloseAsync2();
    }

    public void ForceCreate() {
        _ = this.lazy.Value;
    }

    private readonly Lazy<IConnection> lazy;

    private bool IsWriteDisabled() {
        // NoDelay is tested as a single bit, so it still counts when combined with other options.
        return (flags & ConnectionOptions.NoDelay) != 0;
    }
}
