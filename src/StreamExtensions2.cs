/*
 * Adds timeout and cancellation overloads over the two async stream interfaces. Whole-buffer
 * operations repeat a single call until the returned counts cover the buffer. WriteMemoryCore does
 * this with the source interface's call, while ReadAllAsync, reached through the CancellationToken
 * overload of WriteSegmentAsync, uses the reader interface's call. The other overloads wrap such a
 * task in WithTimeout or WithCancellation variants. The ReadSegmentAsync2 overloads, and the
 * WriteSegmentAsync overloads taking a timeout, additionally dispose the stream when the task
 * faults with a TimeoutException as its first inner exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal static class StreamExtensions2 {
    /// <summary>
    /// Each pass hands over the unconsumed tail of the buffer, sliced from Count minus remaining,
    /// and subtracts the count returned. With 10 bytes and returns of 6 then 4, the slices start at
    /// 0 and 6, and the loop ends at zero. There is no null check on stream here.
    /// </summary>
    public static async Task WriteMemoryCore(this IAsyncSource stream, Segment<byte> buffer) {
        int remaining = buffer.Count;
        while (remaining > 0) {
            int written = await stream.ReadSegmentAsync2((ArraySegment<byte>)buffer.Slice(buffer.Count - remaining)).ConfigureAwait2(false);
            remaining -= written;
        }
    }

    /// <summary>
    /// Routes through the CancellationToken overload with CancellationToken.None, so the whole
    /// buffer is consumed by ReadAllAsync without cancellation.
    /// </summary>
    public static Task WriteMemoryAsync(this IAsyncReader stream, Segment<byte> buffer) {
        return WriteSegmentAsync(stream, (ArraySegment<byte>)buffer, CancellationToken.None);
    }

    public static Task WriteMemoryAsync(this IAsyncReader stream, Segment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // The timeout covers the whole loop rather than each call. Unlike the WriteSegmentAsync
        // timeout overloads, a timeout here does not dispose the stream.
        return stream.WriteMemoryAsync(buffer).WithTimeout2(timeout);
    }

    public static Task WriteMemoryAsync(this IAsyncReader stream, Segment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.WriteMemoryAsync(buffer).WithTimeout2(timeout);
    }

    public static Task WriteSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        // A default ArraySegment has a null Array; it is rejected here before any call is made.
        if (buffer.Array == null) throw new ArgumentException("A non-null buffer is required.", nameof(buffer));

        // The token goes both to ReadAllAsync, which checks it before each call, and to
        // WithCancellation2 on the returned task.
        return ReadAllAsync(stream, (Segment<byte>)buffer, cancellationToken).WithCancellation2(cancellationToken);
    }

    public static Task WriteMemoryAsync(this IAsyncReader stream, Segment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // The inner task already carries the token; the timeout wrapper is applied next and
        // cancellation last.
        return stream.WriteSegmentAsync((ArraySegment<byte>)buffer, cancellationToken).WithTimeout2(timeout).WithCancellation2(cancellationToken);
    }

    public static Task WriteMemoryAsync(this IAsyncReader stream, Segment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.WriteSegmentAsync((ArraySegment<byte>)buffer, cancellationToken).WithTimeout2(timeout).WithCancellation2(cancellationToken);
    }

    public static Task WriteSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // Here cancellation is applied before the timeout, the reverse of the WriteMemoryAsync
        // overloads. The finished task is passed to OnWriteCompleted, which disposes the stream
        // only on a timeout fault, so success, cancellation or other faults leave it open.
        return stream.WriteSegmentAsync(buffer, cancellationToken).WithCancellation2(cancellationToken).WithTimeout2(timeout)
            .ContinueWithAction(task => OnWriteCompleted(stream, task));
    }

    public static Task WriteSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.WriteSegmentAsync(buffer, cancellationToken).WithCancellation2(cancellationToken).WithTimeout2(timeout)
            .ContinueWithAction(task => OnWriteCompleted(stream, task));
    }

    public static Task WriteSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // Without a token this goes through WriteMemoryAsync, and hence ReadAllAsync with
        // CancellationToken.None, before adding the timeout and the dispose-on-timeout step.
        return stream.WriteMemoryAsync((Segment<byte>)buffer).WithTimeout2(timeout)
            .ContinueWithAction(task => OnWriteCompleted(stream, task));
    }

    public static Task WriteSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.WriteMemoryAsync((Segment<byte>)buffer).WithTimeout2(timeout)
            .ContinueWithAction(task => OnWriteCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync(this IAsyncSource stream, ArraySegment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // The ReadSegmentAsync overloads wrap exactly one call and never dispose the stream, even
        // when the timeout fires; a short count is returned as is.
        return stream.ReadSegmentAsync2(buffer).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncSource stream, ArraySegment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncSource stream, ArraySegment<byte> buffer, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithCancellation(cancellationToken);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncSource stream, ArraySegment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // Cancellation wraps the raw call first and the timeout wraps the result, so the timeout
        // also bounds the wait for cancellation.
        return stream.ReadSegmentAsync2(buffer).WithCancellation(cancellationToken).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncSource stream, ArraySegment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithCancellation(cancellationToken).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithCancellation(cancellationToken);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithCancellation(cancellationToken).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithCancellation(cancellationToken).WithTimeout(timeout);
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncSource stream, ArraySegment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // Same single call as ReadSegmentAsync on this interface, but the finished task goes to
        // OnReadCompleted, which disposes the stream on a timeout before the result is read.
        return stream.ReadSegmentAsync2(buffer).WithCancellation(cancellationToken).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncSource stream, ArraySegment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithCancellation(cancellationToken).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncSource stream, ArraySegment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncSource stream, ArraySegment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync2(buffer).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout, CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        // The reader-interface variants call ReadSegmentAsync rather than ReadSegmentAsync2, with
        // the same wrapping and dispose-on-timeout step.
        return stream.ReadSegmentAsync(buffer).WithCancellation(cancellationToken).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout,
        CancellationToken cancellationToken) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithCancellation(cancellationToken).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncReader stream, ArraySegment<byte> buffer, TimeSpan timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    public static Task<int> ReadSegmentAsync2(this IAsyncReader stream, ArraySegment<byte> buffer, int timeout) {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        return stream.ReadSegmentAsync(buffer).WithTimeout(timeout)
            .ContinueWithTaskResult(task => OnReadCompleted(stream, task));
    }

    /// <summary>
    /// After disposal, task.Result still rethrows the fault wrapped in an AggregateException, so
    /// the caller sees the timeout. On success it returns the byte count unchanged.
    /// </summary>
    private static int OnReadCompleted(IDisposable stream, Task<int> task) {
        if (ExceptionIsTimeoutException(task))
            stream.Dispose();
        return task.Result;
    }

    private static void OnWriteCompleted(IDisposable stream, Task task) {
        if (ExceptionIsTimeoutException(task))
            stream.Dispose();
    }

    /// <summary>
    /// Only the first inner exception is tested, so a TimeoutException later in the list, or nested
    /// inside another exception, is not counted. A cancelled task is not faulted and yields false.
    /// </summary>
    private static bool ExceptionIsTimeoutException(Task task) {
        if (!task.IsFaulted)
            return false;

        if (task.Exception?.InnerExceptions != null && task.Exception.InnerExceptions.Count > 0)
            return task.Exception.InnerExceptions[0] is TimeoutException;

        return false;
    }

    /// <summary>
    /// Each call receives the rest of the buffer, which is then advanced via Slice by the count
    /// returned. With 8 bytes and returns of 5 then 3, the second call gets a 3-byte slice and the
    /// loop ends when the slice is empty.
    /// </summary>
    private static async Task ReadAllAsync(IAsyncReader stream, Segment<byte> buffer, CancellationToken cancellationToken) {
        while (!buffer.IsEmpty) {
            // Cancellation is checked only between calls, so a call already awaiting is not
            // interrupted by this check.
            cancellationToken.ThrowIfCancellationRequested();
            int written = await stream.ReadSegmentAsync((ArraySegment<byte>)buffer).ConfigureAwait2(false);
            buffer = buffer.Slice(written);
        }
    }
}
