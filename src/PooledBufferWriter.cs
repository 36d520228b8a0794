/*
 * Provides pooled buffering, per-key caching and small threading helpers. PooledBufferWriter keeps
 * data in an array rented from ObjectPool<T>.Shared as a window of offset plus WrittenCount items.
 * Reads fill the free tail and call Advance, consumers take the written front and call Consume,
 * and the array goes back to the pool on Dispose or is handed off by DetachBuffer. ValueCache
 * stores one lazily created value per CoreUtilities.CurrentThreadId key under a single lock and
 * remembers factory failures. The remaining types add invariant-culture formatting, a scoped
 * ThreadLocal setter, exception-swallowing pool queueing, a locked list and a readlink wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
/// <summary>
/// Written data occupies buffer[offset .. offset + WrittenCount) and everything after it is free
/// space. Space before offset becomes usable again only through Compact or EnsureCapacity.
/// </summary>
internal class PooledBufferWriter<T> : System.IDisposable {
    private T[] buffer;
    /// <summary>
    /// Start of the unconsumed data; it moves forward with Consume and drops back to 0 whenever the
    /// data is moved to the start of the array.
    /// </summary>
    private int offset;
    private int writtenCount;
    public PooledBufferWriter(int capacity) {
        buffer = ObjectPool<T>.Shared.Rent(capacity);
    }
    public int WrittenCount {
        get {
            return writtenCount;
        }
        private set {
            writtenCount = value;
        }
    }
    public int Capacity {
        get {
            return buffer.Length;
        }
    }
    /// <summary>
    /// Marks count items, just filled after the written data, as written. Zero or negative counts
    /// are ignored, and a count larger than the free tail throws. Example: with length 16, offset 4
    /// and WrittenCount 10, 2 items are free, so Advance(3) throws.
    /// </summary>
    public void Advance(int count) {
        if (count > 0) {
            if (count > buffer.Length - WrittenCount - offset) {
                throw new System.ArgumentOutOfRangeException();
            }
            WrittenCount += count;
        }
    }
    /// <summary>
    /// Only WrittenCount is cleared; offset stays, so the free tail starts at the old offset until
    /// the next Compact.
    /// </summary>
    public void Reset() {
        WrittenCount = 0;
    }
    /// <summary>
    /// Drops count items from the front by moving offset forward. Example: offset 0 and
    /// WrittenCount 10, then Consume(4), give offset 4 and WrittenCount 6.
    /// </summary>
    public void Consume(int count) {
        offset += count;
        WrittenCount -= count;
    }
    /// <summary>
    /// Interlocked.Exchange nulls the field atomically, so only one caller returns the array to the
    /// pool, even if Dispose runs twice or races with DetachBuffer.
    /// </summary>
    public void Dispose() {
        T[] oldBuffer = System.Threading.Interlocked.Exchange<T[]>(ref buffer, null);
        if (oldBuffer != null) {
            ObjectPool<T>.Shared.Return(oldBuffer);
        }
    }
    /// <summary>
    /// Hands the array and its current window to a Pooled segment tied to
    /// ObjectPool&lt;T&gt;.Shared, which leaves this writer with no buffer. A second call, or a
    /// call after Dispose, throws ObjectDisposedException.
    /// </summary>
    public Pooled<System.ArraySegment<T>> DetachBuffer() {
        T[] detached = System.Threading.Interlocked.Exchange<T[]>(ref buffer, null);
        if (detached == null) {
            throw new System.ObjectDisposedException(StringLookup.GetString(67024));
        }
        return PoolExtensions.CreateSegment<T>(detached, offset, WrittenCount, ObjectPool<T>.Shared);
    }
    /// <summary>
    /// Grows only when capacity exceeds the array length. The written items are copied to the start
    /// of a newly rented array, the old array goes back to the pool and offset resets to 0.
    /// Example: length 16, offset 4, WrittenCount 6, then EnsureCapacity(32), copies 6 items to
    /// index 0.
    /// </summary>
    public void EnsureCapacity(int capacity) {
        if (capacity <= Capacity) {
            return;
        }
        T[] newBuffer = ObjectPool<T>.Shared.Rent(capacity);
        System.Array.Copy(buffer, offset, newBuffer, 0, WrittenCount);
        ObjectPool<T>.Shared.Return(buffer);
        offset = 0;
        buffer = newBuffer;
    }
    /// <summary>
    /// The segment shares the array, so a later Compact, EnsureCapacity or Dispose shifts or
    /// invalidates what it shows.
    /// </summary>
    public System.ArraySegment<T> GetWrittenSegment() {
        return new System.ArraySegment<T>(buffer, offset, WrittenCount);
    }
    /// <summary>
    /// Limits the view to the first count written items; asking for more than WrittenCount throws.
    /// </summary>
    public System.ArraySegment<T> GetWrittenSegmentOf(int count) {
        if (count > WrittenCount) {
            throw new System.ArgumentOutOfRangeException(StringLookup.GetString(58145), StringLookup.GetString(130431));
        }
        return new System.ArraySegment<T>(buffer, offset, count);
    }
    /// <summary>
    /// Same bounds rule as GetWrittenSegmentOf, but returns a Segment&lt;T&gt;.
    /// </summary>
    public Segment<T> GetWrittenMemory(int count) {
        if (count > WrittenCount) {
            throw new System.ArgumentOutOfRangeException(StringLookup.GetString(58145), StringLookup.GetString(130431));
        }
        return new Segment<T>(buffer, offset, count);
    }
    /// <summary>
    /// Compacts first, so the free segment runs from the end of the written data to the end of the
    /// array. Example: length 16, offset 4, WrittenCount 6 becomes offset 0 and yields a segment
    /// starting at 6 with length 10.
    /// </summary>
    public System.ArraySegment<T> GetFreeSegment() {
        Compact();
        int start = offset + WrittenCount;
        return new System.ArraySegment<T>(buffer, start, buffer.Length - start);
    }
    /// <summary>
    /// The handler receives the written data and returns how many items it used; exactly that many
    /// are then consumed.
    /// </summary>
    public int ConsumeWith(SyncSegmentHandler<T> handler) {
        System.ArraySegment<T> segment = GetWrittenSegment();
        int consumed = handler(segment);
        Consume(consumed);
        return consumed;
    }
    /// <summary>
    /// Being async void, it returns to the caller at the first await. Consume runs after the
    /// handler's task completes, possibly after this method has returned, and callers cannot await
    /// it.
    /// </summary>
    public async void FlushAsync(AsyncSegmentHandler<T> handler) {
        System.ArraySegment<T> segment = GetWrittenSegment();
        int written = await handler(segment);
        Consume(written);
    }
    /// <summary>
    /// The action fills the free segment and returns how many items it wrote; Advance then adds
    /// them to WrittenCount.
    /// </summary>
    public int ReadWith(SyncSegmentAction<T> action) {
        System.ArraySegment<T> segment = GetFreeSegment();
        int count = action(segment);
        Advance(count);
        return count;
    }
    /// <summary>
    /// The free segment is taken before awaiting, so the writer should not be changed until the
    /// action's task finishes.
    /// </summary>
    public async System.Threading.Tasks.Task<int> ReadAsync(AsyncSegmentAction<T> action) {
        System.ArraySegment<T> segment = GetFreeSegment();
        int count = await action(segment);
        Advance(count);
        return count;
    }
    /// <summary>
    /// Moves the unconsumed items to index 0 so that the space before offset joins the free tail;
    /// nothing moves when offset is already 0.
    /// </summary>
    private void Compact() {
        if (offset <= 0) {
            return;
        }
        if (WrittenCount > 0) {
            System.Array.Copy(buffer, offset, buffer, 0, WrittenCount);
        }
        offset = 0;
    }
}
/// <summary>
/// Each method formats with InvariantCulture, so the output does not depend on the thread's
/// culture. Each also rejects a null builder explicitly, because extension methods can be called on
/// null.
/// </summary>
internal static class StringBuilderExtensions {
    public static void AppendFormatted(this System.Text.StringBuilder builder, string format, object arg) {
        if (builder == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(130400));
        }
        builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, format, new object[] { arg });
    }
    public static void AppendFormattedPair(this System.Text.StringBuilder builder, string format, object arg0, object arg1) {
        if (builder == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(130400));
        }
        builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, format, new object[] { arg0, arg1 });
    }
    public static void AppendFormattedParams(this System.Text.StringBuilder builder, string format, params object[] args) {
        if (builder == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(130400));
        }
        builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, format, args);
    }
    /// <summary>
    /// Goes through the single-argument path, using a format string from StringLookup.
    /// </summary>
    public static void AppendValue(this System.Text.StringBuilder builder, object value) {
        AppendFormatted(builder, StringLookup.GetString(15504), value);
    }
}
/// <summary>
/// Keeps one value per CoreUtilities.CurrentThreadId key. Every public access goes through
/// RunLocked on syncRoot, and the factory also runs inside that lock.
/// </summary>
internal class ValueCache<T> : System.IDisposable {
    private readonly System.Func<T> factory;
    private readonly System.Collections.Generic.Dictionary<int, ValueCache<T>.CacheEntry> entries;
    private bool disposed;
    private readonly object syncRoot = new object();
    /// <summary>
    /// Without a factory, the first read for a key stores default(T).
    /// </summary>
    public ValueCache() {
        factory = DefaultValue;
        entries = new System.Collections.Generic.Dictionary<int, ValueCache<T>.CacheEntry>();
    }
    public ValueCache(System.Func<T> factory) {
        if (factory == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(130328));
        }
        this.factory = factory;
        entries = new System.Collections.Generic.Dictionary<int, ValueCache<T>.CacheEntry>();
    }
    /// <summary>
    /// The getter returns the existing entry for the current key or runs the factory and stores its
    /// result. The setter replaces the entry with the given value.
    /// </summary>
    public T Value {
        get {
            ThrowIfDisposed();
            T result = default(T);
            RunLocked(() => result = GetOrCreate(factory, false));
            return result;
        }
        set {
            ThrowIfDisposed();
            RunLocked(() => SetCurrent(value));
        }
    }
    /// <summary>
    /// Copies every key's value into a new list inside the lock. An entry holding a cached
    /// exception makes this throw.
    /// </summary>
    public System.Collections.Generic.IList<T> ValueList {
        get {
            ThrowIfDisposed();
            System.Collections.Generic.IList<T> list = null;
            RunLocked(() => list = entries.Values.Select(entry => entry.Value).ToList());
            return list;
        }
    }
    /// <summary>
    /// True whenever the current key has an entry, including an entry that stores a factory
    /// exception.
    /// </summary>
    public bool HasValue {
        get {
            ThrowIfDisposed();
            bool hasValue = false;
            RunLocked(() => hasValue = entries.ContainsKey(CoreUtilities.CurrentThreadId));
            return hasValue;
        }
    }
    /// <summary>
    /// The disposed flag turns repeat calls into no-ops. SuppressFinalize skips the finalizer,
    /// which would otherwise call Dispose(false).
    /// </summary>
    public void Dispose() {
        if (disposed) {
            return;
        }
        Dispose(true);
        disposed = true;
        System.GC.SuppressFinalize(this);
    }
    /// <summary>
    /// After the current key's entry is removed, the next Value read calls the factory again, which
    /// also drops a cached failure.
    /// </summary>
    public void Invalidate() {
        ThrowIfDisposed();
        RunLocked(RemoveCurrent);
    }
    public void Clear() {
        ThrowIfDisposed();
        RunLocked(ClearEntries);
    }
    /// <summary>
    /// Entries are cleared only on explicit disposal; the finalizer passes false and touches
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (!disposing) {
            return;
        }
        ClearEntries();
    }
    private void ThrowIfDisposed() {
        if (disposed) {
            throw new System.ObjectDisposedException(GetType().FullName);
        }
    }
    private void ClearEntries() {
        entries.Clear();
    }
    private void SetCurrent(T value) {
        GetOrCreate(() => value, true);
    }
    /// <summary>
    /// With replace set, the current entry is removed first so that CreateEntry stores the new
    /// value. Otherwise an existing entry wins and valueFactory is not called.
    /// </summary>
    private T GetOrCreate(System.Func<T> valueFactory, bool replace) {
        if (replace) {
            RemoveCurrent();
        }
        ValueCache<T>.CacheEntry entry;
        if (entries.TryGetValue(CoreUtilities.CurrentThreadId, out entry)) {
            return entry.Value;
        }
        return CreateEntry(valueFactory);
    }
    private void RemoveCurrent() {
        entries.Remove(CoreUtilities.CurrentThreadId);
    }
    /// <summary>
    /// A throwing factory still gets an entry holding the exception, and the exception is rethrown.
    /// Later reads for the same key rethrow it through CacheEntry.Value until Invalidate, Clear or
    /// a set replaces the entry. Add never meets a duplicate key, because callers check for or
    /// remove the entry first under the same lock.
    /// </summary>
    private T CreateEntry(System.Func<T> valueFactory) {
        try {
            T value = valueFactory();
            ValueCache<T>.CacheEntry entry = new ValueCache<T>.CacheEntry();
            entry.Value = value;
            entry.Exception = null;
            entries.Add(CoreUtilities.CurrentThreadId, entry);
            return value;
        } catch (System.Exception ex) {
            ValueCache<T>.CacheEntry failed = new ValueCache<T>.CacheEntry();
            failed.Value = default(T);
            failed.Exception = ex;
            entries.Add(CoreUtilities.CurrentThreadId, failed);
            throw;
        }
    }
    private void RunLocked(System.Action action) {
        lock (syncRoot) {
            action();
        }
    }
    ~ValueCache() {
        Dispose(false);
    }
    private static T DefaultValue() {
        return default(T);
    }
    private class CacheEntry {
        private T value;
        private System.Exception exception;
        public T Value {
            get {
                // A failed entry surfaces its stored exception instead of default(T).
                if (Exception != null) {
                    throw Exception;
                }
                return value;
            }
            set {
                this.value = value;
            }
        }
        public System.Exception Exception {
            get {
                return exception;
            }
            set {
                exception = value;
            }
        }
    }
}
/// <summary>
/// Sets the ThreadLocal value on construction and writes default(T) on Dispose; the value in place
/// before the scope is not restored.
/// </summary>
internal struct ThreadLocalScope<T> : System.IDisposable {
    private readonly System.Threading.ThreadLocal<T> threadLocal;
    public ThreadLocalScope(T value, System.Threading.ThreadLocal<T> threadLocal) {
        this.threadLocal = threadLocal;
        threadLocal.Value = value;
    }
    void System.IDisposable.Dispose() {
        threadLocal.Value = default(T);
    }
}
internal class ThreadPoolQueue {
    /// <summary>
    /// Any exception the callback throws is caught and discarded rather than left to escape on a
    /// pool thread, where an unhandled exception ends the process. Returns the result of
    /// QueueUserWorkItem.
    /// </summary>
    public static bool QueueWorkItem(System.Threading.WaitCallback callback, object state) {
        return System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            try {
                callback(state);
            } catch {
            }
        });
    }
    public static bool QueueWorkItem(System.Threading.WaitCallback callback) {
        return QueueWorkItem(callback, null);
    }
}
/// <summary>
/// Every member takes the same lock. Enumeration runs over a copy made by ToList, so the list can
/// change while a caller iterates.
/// </summary>
internal class SynchronizedList<T> : System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable {
    private readonly System.Collections.Generic.List<T> items;
    private readonly object syncRoot;
    public SynchronizedList() {
        items = new System.Collections.Generic.List<T>();
        syncRoot = new object();
    }
    public void Add(T item) {
        lock (syncRoot) {
            items.Add(item);
        }
    }
    public void AddRange(System.Collections.Generic.IEnumerable<T> collection) {
        lock (syncRoot) {
            items.AddRange(collection);
        }
    }
    public void Remove(T item) {
        lock (syncRoot) {
            items.Remove(item);
        }
    }
    public bool Contains(T item) {
        lock (syncRoot) {
            return items.Contains(item);
        }
    }
    public System.Collections.Generic.List<T> ToList() {
        lock (syncRoot) {
            return new System.Collections.Generic.List<T>(items);
        }
    }
    /// <summary>
    /// Takes the first item in FIFO order, or returns None when the list is empty; RemoveAt(0)
    /// shifts the remaining items down.
    /// </summary>
    public Option<T> DequeueAwaitable() {
        lock (syncRoot) {
            if (items.Count == 0) {
                return OptionBase.None<T>();
            }
            Option<T> first = OptionBase.Some<T>(items[0]);
            items.RemoveAt(0);
            return first;
        }
    }
    public T[] ToArray() {
        lock (syncRoot) {
            return items.ToArray();
        }
    }
    public System.Collections.Generic.IEnumerator<T> GetEnumerator() {
        return ToList().GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
    public T this[int index] {
        get {
            lock (syncRoot) {
                return items[index];
            }
        }
    }
    public void Clear() {
        lock (syncRoot) {
            items.Clear();
        }
    }
}
/// <summary>
/// Calls libc readlink, which writes the target bytes with no terminating zero and returns their
/// count, or -1 on failure.
/// </summary>
internal static class SymlinkReader {
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern System.IntPtr ReadLink(System.IntPtr path, System.IntPtr buffer, System.IntPtr size);
    public static string ReadLinkTarget(string path) {
        // The 32768-byte buffer bounds the longest target that can be read.
        int bufferSize = 32768;
        byte[] buffer = new byte[bufferSize];
        // Pinning keeps both arrays at fixed addresses while native code uses them, and both
        // handles are freed in the finally block.
        System.Runtime.InteropServices.GCHandle bufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
        // readlink expects a zero-terminated C string, so '\0' is appended before UTF-8 encoding.
        byte[] pathBytes = TextEncodings.Utf8WithoutBom.GetBytes(path + '\0');
        System.Runtime.InteropServices.GCHandle pathHandle = System.Runtime.InteropServices.GCHandle.Alloc(pathBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        try {
            System.IntPtr result = ReadLink(pathHandle.AddrOfPinnedObject(), bufferHandle.AddrOfPinnedObject(), new System.IntPtr(bufferSize));
            // A negative result signals failure; the error code kept by SetLastError is put into
            // the IOException message.
            int length = result.ToInt32();
            if (length < 0 || length > bufferSize) {
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                throw new System.IO.IOException(string.Concat(StringLookup.GetString(130315), error, StringLookup.GetString(16496)));
            }
            // Decodes only the returned byte count, since the buffer carries no terminator.
            return TextEncodings.Utf8WithoutBom.GetString(buffer, 0, length);
        } finally {
            bufferHandle.Free();
            pathHandle.Free();
        }
    }
}
