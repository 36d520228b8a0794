/// <summary>
/// Wraps a stream so that writes are noticed and, on release, reported to a node. Reads, seeks,
/// Position, Length and Flush pass straight to the inner stream. Write, SetLength, WriteByte and
/// BeginWrite set the written flag before doing their work. ReleaseResources runs its body at most
/// once: the disposing and disposed flags are checked and set under syncRoot. If anything was
/// written, it rewinds the inner stream and passes the wrapper to node.SetContent, then disposes
/// the inner stream and the base.
/// </summary>
internal class WriteTrackingStream : global::StreamBase
{
    private readonly object syncRoot;
    private readonly global::StreamWrapper2 wrapper;
    private readonly global::INode node;
    private readonly global::System.IO.Stream innerStream;
    private bool disposing;
    private bool disposed;
    /// <summary>
    /// Once set it is never cleared, so one write anywhere in the stream's life triggers SetContent
    /// on release.
    /// </summary>
    private bool written;
    public WriteTrackingStream(global::System.IO.Stream stream, global::StreamWrapper2 wrapper, global::INode node)
    {
        if (wrapper == null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(40318));
        }
        if (node == null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(27376));
        }
        if (stream == null)
        {
            throw new global::System.ArgumentNullException(global::StringLookup.GetString(40277));
        }
        this.innerStream = stream;
        this.wrapper = wrapper;
        this.node = node;
        this.disposed = false;
        this.written = false;
        this.disposing = false;
        this.syncRoot = new object();
    }
    /// <summary>
    /// StreamWrapper2.OpenDirect(stream) is evaluated before the chained constructor's null checks
    /// run.
    /// </summary>
    public WriteTrackingStream(global::System.IO.Stream stream, global::INode node) : this(stream, global::StreamWrapper2.OpenDirect(stream), node)
    {
    }
    public override bool CanRead
    {
        get
        {
            return this.innerStream.CanRead;
        }
    }
    public override bool CanSeek
    {
        get
        {
            return this.innerStream.CanSeek;
        }
    }
    public override bool CanWrite
    {
        get
        {
            return this.innerStream.CanWrite;
        }
    }
    public override long Length
    {
        get
        {
            return this.innerStream.Length;
        }
    }
    public override long Position
    {
        get
        {
            return this.innerStream.Position;
        }
        set
        {
            this.innerStream.Position = value;
        }
    }
    public override void Flush()
    {
        this.innerStream.Flush();
    }
    public override long Seek(long offset, global::System.IO.SeekOrigin origin)
    {
        return this.innerStream.Seek(offset, origin);
    }
    public override void SetLength(long value)
    {
        this.MarkWritten();
        this.innerStream.SetLength(value);
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        return this.innerStream.Read(buffer, offset, count);
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        // The flag is set before the inner call, so a write that throws still counts as written.
        this.MarkWritten();
        this.innerStream.Write(buffer, offset, count);
    }
    public override void WriteByte(byte value)
    {
        this.MarkWritten();
        // The flag is set here directly instead of depending on what base.WriteByte calls.
        base.WriteByte(value);
    }
    public override global::System.IAsyncResult BeginWrite(byte[] buffer, int offset, int count, global::System.AsyncCallback callback, object state)
    {
        this.MarkWritten();
        return base.BeginWrite(buffer, offset, count, callback, state);
    }
    protected override void ReleaseResources()
    {
        lock (this.syncRoot)
        {
            // Returns both after a finished release and while another release is still in
            // progress.
            if (this.disposed || this.disposing)
            {
                return;
            }
            // Only the flag change is done under the lock; SetContent and the disposal run outside
            // it.
            this.disposing = true;
        }
        try
        {
            if (this.written)
            {
                // The inner stream is rewound to the start before the wrapper is handed to
                // SetContent; this needs a seekable inner stream.
                this.Position = 0;
                this.node.SetContent(this.wrapper);
            }
            this.innerStream.Dispose();
            base.ReleaseResources();
        }
        finally
        {
            lock (this.syncRoot)
            {
                // Set in finally, so a failure in SetContent or Dispose still marks the stream
                // disposed and later calls do nothing.
                this.disposed = true;
                this.disposing = false;
            }
        }
    }
    private void MarkWritten()
    {
        this.written = true;
    }
}
