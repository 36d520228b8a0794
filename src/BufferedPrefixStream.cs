/*
 * Serves bytes held in a prefix segment before reading from the wrapped connection, so data
 * already taken off the connection is not lost. Only ReadSegmentAsync2 consults the prefix;
 * ReadSegmentAsync, closing and disposing go straight to the wrapped connection. Once the prefix
 * is drained, every call passes through.
 */
using System;
using System.Threading.Tasks;

internal class BufferedPrefixStream: IConnection, IAsyncReader, IAsyncSource, IFlushable, IDisposable, IClosable {
    private readonly IConnection baseStream;
    private ArraySegment<byte> remainder;

    public BufferedPrefixStream(IConnection baseStream, ArraySegment<byte> remainder) {
        this.baseStream = baseStream;
        this.remainder = remainder;
    }

    public void Dispose() {
        this.baseStream.Dispose();
    }

    public Task CloseAsync() {
        return ((IClosable)this.baseStream).CloseAsync();
    }

    public Task<int> ReadSegmentAsync2(ArraySegment<byte> buffer) {
        int bufferedCount = this.remainder.Count;
        if (bufferedCount > 0) {
            // Copies at most what the caller's buffer can hold, then shrinks the prefix. For
            // example, 10 buffered bytes and a 4-byte buffer return 4 and leave 6 for the next
            // call.
            int availableBytes = Math.Min(this.remainder.Count, buffer.Count);
            Array.Copy(this.remainder.Array, this.remainder.Offset, buffer.Array, buffer.Offset, availableBytes);
            this.remainder = new ArraySegment<byte>(this.remainder.Array, this.remainder.Offset + availableBytes, this.remainder.Count - availableBytes);
            return CompletedTasks.FromResult<int>(availableBytes);
        }
        return ((IAsyncSource)this.baseStream).ReadSegmentAsync2(buffer);
    }

    public Task<int> ReadSegmentAsync(ArraySegment<byte> buffer) {
        return ((IAsyncReader)this.baseStream).ReadSegmentAsync(buffer);
    }

    public Task CloseAsync2() {
        return ((IAsyncReader)this.baseStream).CloseAsync2();
    }
}
