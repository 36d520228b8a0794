/*
 * Exposes an HTTP response body as a read-only, forward-only stream over a SocketReader. Read is
 * the entry point: ReadRaw yields body bytes framed by chunked coding, by Content-Length or by
 * connection close. Read either returns those bytes directly or feeds them through a gzip or
 * deflate decoder driven by its state. When the body ends, Complete shuts the reader down if the
 * connection will not be reused or the body was not fully read, then raises the response's read
 * event once. Reader calls go through wrappers that check cancellation and pass HttpExceptions
 * through the response's exception filter, and any failure in Read leaves the stream unreadable.
 */
using System;
using System.Globalization;
using System.Net;
using Rebex;
using Rebex.Net;

internal class HttpResponseStream : StreamBase
{
    private const int InputBufferSize = 32768;

    private readonly SocketReader reader;
    private readonly bool chunked;
    /// <summary>
    /// Holds -1 when no Content-Length was given; otherwise it is the raw byte count that ReadRaw
    /// will not read past.
    /// </summary>
    private readonly long contentLength;
    private readonly IBufferedStream decompressor;
    private readonly byte[] inputBuffer;
    /// <summary>
    /// bytesRead counts bytes handed to callers, decoded when decompressing. bytesReceived counts
    /// raw body bytes taken from the reader, excluding chunk framing.
    /// </summary>
    private long bytesRead;
    private long bytesReceived;
    /// <summary>
    /// Chunk state: -1 means a size line is expected next, -2 means the terminating zero-size chunk
    /// was read, and 0 or more is the unread rest of the current chunk.
    /// </summary>
    private long chunkRemaining;
    private bool closeConnection;
    private bool finished;
    private bool disposed;
    private bool readable;
    private readonly HttpClientBase client;
    private readonly HttpClientResponse response;
    private readonly DecompressionMethods decompression;

    internal HttpResponseStream(SocketReader socketReader, bool chunked, string contentEncoding, long? contentLength, bool keepAliveConnection, HttpClientBase requestObserver, HttpClientResponse response)
    {
        this.reader = socketReader;
        this.chunked = chunked;
        this.contentLength = ((contentLength != null) ? contentLength.GetValueOrDefault() : -1L);
        this.chunkRemaining = -1L;
        this.closeConnection = !keepAliveConnection;
        this.client = requestObserver;
        this.response = response;
        this.readable = true;
        this.decompressor = null;
        this.decompression = GetDecompression(contentEncoding, requestObserver.DecompressionMethods);
        DecompressionMethods decompressionMethods = this.decompression;
        if (decompressionMethods != DecompressionMethods.GZip)
        {
            if (decompressionMethods == DecompressionMethods.Deflate)
            {
                // Deflate uses PendingByteDecoder, whose two callbacks only log whether a header
                // was found.
                this.decompressor = new PendingByteDecoder(new Action(this.OnHeaderDetected), new Action(this.OnHeaderMissing));
            }
        }
        else
        {
            this.decompressor = new GzipDecompressor();
        }
        if (this.decompressor != null)
        {
            // The raw input buffer exists only when decoding; the plain path reads straight into
            // the caller's buffer.
            this.inputBuffer = new byte[32768];
        }
    }

    private static DecompressionMethods GetDecompression(string contentEncoding, DecompressionMethods enabled)
    {
        DecompressionMethods decompressionMethods;
        StringUtilities.TryParseEnum<DecompressionMethods>(contentEncoding, true, out decompressionMethods);
        // A parsed method is kept only if all its flags are enabled on the client. For example,
        // Content-Encoding gzip with only Deflate enabled yields None, and the body is returned
        // undecoded.
        if (enabled.HasFlag(decompressionMethods))
        {
            return decompressionMethods;
        }
        return DecompressionMethods.None;
    }

    public DecompressionMethods AcceptedDecompression
    {
        get
        {
            return this.decompression;
        }
    }

    public override bool CanRead
    {
        get
        {
            return !this.disposed && this.readable;
        }
    }

    internal void DrainResponse()
    {
        byte[] array = new byte[2048];
        // Reads and discards the rest of the body in 2048-byte pieces until Read returns 0, which
        // also triggers Complete.
        while (this.Read(array, 0, array.Length) > 0)
        {
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (this.disposed)
        {
            throw new ObjectDisposedException((string)null, StringLookup.GetString(32429));
        }
        this.CheckCancelled();
        if (!this.readable)
        {
            throw this.CreateException(StringLookup.GetString(32590), HttpExceptionStatus.ReceiveFailure);
        }
        CoreUtilities.ValidateBufferRange(buffer, offset, count);
        // Once Complete sets finished, every further Read returns 0 without touching the reader.
        if (count == 0 || this.finished)
        {
            return 0;
        }
        bool flag = false;
        try
        {
            if (this.decompressor == null)
            {
                int num = this.ReadRaw(buffer, offset, count);
                this.bytesRead += (long)num;
                // Remaining is computed after this read. With Content-Length 100, the read that
                // brings bytesReceived to 100 also completes the stream, and the next Read returns
                // 0. An unknown length uses long.MaxValue and completes only on a zero read.
                long remaining = long.MaxValue;
                if (this.contentLength >= 0L)
                {
                    remaining = this.contentLength - this.bytesReceived;
                }
                if (num == 0 || remaining == 0L)
                {
                    this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(32617), new object[]
                    {
                        this.bytesRead
                    });
                    // HasMoreData(false) polls without waiting; bytes already available past the
                    // body's end are an error rather than being left for the next response.
                    if (this.HasMoreData(false))
                    {
                        throw this.CreateException(StringLookup.GetString(32523), HttpExceptionStatus.ReceiveFailure);
                    }
                    this.Complete(true);
                }
                flag = true;
                return num;
            }

            int total = 0;
            bool endOfData = false;
            // The decoder's state picks each step: NeedsInput fills inputBuffer from ReadRaw,
            // HasOutput decodes into the caller's buffer, and Finished ends the loop. The loop
            // also stops once the caller's count is filled, so a call may return fewer bytes than
            // asked, or even 0 when the data ends.
            while (count > 0 && !endOfData)
            {
                CompressionState state = this.decompressor.State;
                if (state == CompressionState.NeedsInput)
                {
                    int read = this.ReadRaw(this.inputBuffer, 0, InputBufferSize);
                    if (read == 0)
                    {
                        // The input ran out before the decoder reached its end. This is an error
                        // unless the decoder's IsFinished reports that it may stop here.
                        if (!this.decompressor.IsFinished)
                        {
                            throw this.CreateException(StringLookup.GetString(32681), HttpExceptionStatus.ReceiveFailure);
                        }
                        this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(32731), new object[0]);
                        endOfData = true;
                    }
                    else
                    {
                        this.decompressor.SetInput(this.inputBuffer, 0, read, ReadOptions.None);
                    }
                }
                else if (state == CompressionState.HasOutput)
                {
                    int decoded = this.decompressor.Deflate(buffer, offset, count);
                    this.bytesRead += (long)decoded;
                    total += decoded;
                    offset += decoded;
                    count -= decoded;
                }
                else if (state == CompressionState.Finished)
                {
                    // A nonzero EndStream result is treated as a corrupt stream, and bytes after
                    // the compressed data are rejected just as on the plain path.
                    int result = this.decompressor.EndStream();
                    if (result != 0)
                    {
                        throw this.CreateException(StringLookup.GetString(30794), HttpExceptionStatus.ReceiveFailure);
                    }
                    if (this.HasMoreData(false))
                    {
                        throw this.CreateException(StringLookup.GetString(32523), HttpExceptionStatus.ReceiveFailure);
                    }
                    endOfData = true;
                }
                else
                {
                    throw this.CreateException(StringLookup.GetString(30937), HttpExceptionStatus.ReceiveFailure);
                }
            }
            if (endOfData)
            {
                this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30739), new object[]
                {
                    this.bytesReceived,
                    this.bytesRead
                });
                this.Complete(true);
            }
            flag = true;
            return total;
        }
        catch (Exception value)
        {
            this.client.LogFailure(StringLookup.GetString(30970), value);
            // If the client was cancelled meanwhile, this throws the filtered cancellation
            // exception instead of rethrowing the original one.
            this.CheckCancelled();
            throw;
        }
        finally
        {
            // flag is set only on the two successful returns, so any exception leaves readable
            // false and later Reads throw instead of reading from an unknown position in the body.
            if (!flag)
            {
                this.readable = false;
            }
        }
    }

    private int ReadRaw(byte[] buffer, int offset, int count)
    {
        if (this.chunked)
        {
            // Fills the caller's buffer across chunk boundaries and returns less than count only
            // when the terminating chunk is reached.
            int num = 0;
            while (count > 0)
            {
                if (this.chunkRemaining < 0L)
                {
                    // -2 means the body already ended, so later calls return 0.
                    if (this.chunkRemaining != -1L)
                    {
                        return 0;
                    }
                    string text = this.ReadLineChecked();
                    // Size lines are hexadecimal; for example, "1a" gives 26 bytes.
                    this.chunkRemaining = long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (this.chunkRemaining == 0L)
                    {
                        // After the zero-size chunk only an empty line is accepted.
                        string text2 = this.ReadLineChecked();
                        if (text2 == null || text2.Length != 0)
                        {
                            throw this.CreateException(StringLookup.GetString(30877), HttpExceptionStatus.ReceiveFailure);
                        }
                        this.chunkRemaining = -2L;
                        return num;
                    }
                }
                // Reads never cross the current chunk's end; for example, count 4096 with 26 left
                // in the chunk asks for 26.
                int num7 = (int)Math.Min((long)count, this.chunkRemaining);
                int num2 = this.ReceiveChecked(buffer, offset, num7);
                if (num2 == 0)
                {
                    // Zero from the reader inside a chunk means the connection ended early.
                    throw this.CreateException(StringLookup.GetString(30862), HttpExceptionStatus.ReceiveFailure);
                }
                this.bytesReceived += (long)num2;
                num += num2;
                offset += num2;
                count -= num2;
                this.chunkRemaining -= (long)num2;
                if (this.chunkRemaining == 0L)
                {
                    // Each chunk's data must be followed by an empty line before the next size
                    // line is read.
                    string text3 = this.ReadLineChecked();
                    if (text3 == null || text3.Length != 0)
                    {
                        throw this.CreateException(StringLookup.GetString(30877), HttpExceptionStatus.ReceiveFailure);
                    }
                    this.chunkRemaining = -1L;
                }
            }
            return num;
        }
        if (this.contentLength >= 0L)
        {
            long num8 = this.contentLength - this.bytesReceived;
            // Clamps the read to the bytes still owed, so once Content-Length is reached 0 is
            // returned without touching the socket.
            count = (int)Math.Min((long)count, num8);
        }
        if (count == 0)
        {
            return 0;
        }
        int num9 = this.ReceiveChecked(buffer, offset, count);
        if (num9 == 0)
        {
            // On a connection that will close, a zero read marks the end of the body; on a
            // keep-alive connection it means the body was cut short.
            if (!this.closeConnection)
            {
                throw this.CreateException(StringLookup.GetString(30909), HttpExceptionStatus.ReceiveFailure);
            }
        }
        else
        {
            this.bytesReceived += (long)num9;
        }
        return num9;
    }

    private void CheckCancelled()
    {
        try
        {
            this.client.ThrowIfCancelled();
        }
        catch (HttpException e)
        {
            throw this.response.ApplyExceptionFilter(e);
        }
    }

    private string ReadLineChecked()
    {
        try
        {
            this.client.ThrowIfCancelled();
            return this.reader.ReadLine();
        }
        catch (HttpException e)
        {
            throw this.response.ApplyExceptionFilter(e);
        }
    }

    private bool HasMoreData(bool wait)
    {
        try
        {
            this.client.ThrowIfCancelled();
            return this.reader.EnsureData(wait);
        }
        catch (HttpException e)
        {
            throw this.response.ApplyExceptionFilter(e);
        }
    }

    private int ReceiveChecked(byte[] buffer, int offset, int count)
    {
        try
        {
            this.client.ThrowIfCancelled();
            return this.reader.Receive(buffer, offset, count);
        }
        catch (HttpException e)
        {
            throw this.response.ApplyExceptionFilter(e);
        }
    }

    private Exception CreateException(string text, HttpExceptionStatus status)
    {
        HttpException e = new HttpException(text, status);
        return this.response.ApplyExceptionFilter(e);
    }

    protected override void ReleaseResources()
    {
        if (this.disposed)
        {
            return;
        }
        this.disposed = true;
        // Disposing an unfinished stream completes it as not completed, which shuts the reader so
        // the unread remainder is never reused.
        this.Complete(false);
    }

    private void Complete(bool completed)
    {
        // finished guards against a second Complete, so the read event fires once whether the body
        // ends by reading or by disposal.
        if (this.finished)
        {
            return;
        }
        this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(31058), new object[0]);
        this.finished = true;
        // The reader stays open only for a fully read body on a keep-alive connection.
        if (this.closeConnection || !completed)
        {
            this.reader.Shutdown();
        }
        this.response.RaiseResponseRead(this.reader);
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return false;
        }
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public override void Flush()
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    private void OnHeaderDetected()
    {
        this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(31097), new object[0]);
    }

    private void OnHeaderMissing()
    {
        this.client.LogMessage(LogLevel.Info, StringLookup.GetString(29868), StringLookup.GetString(30983), new object[0]);
    }
}
