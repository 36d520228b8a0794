using System;
using System.IO;
using System.Text;
using Rebex;

/// <summary>
/// Provides the synchronous <see cref="System.IO.Stream" />-based API for a data channel.
/// </summary>
internal class QueuedStream : Stream, ISshStream {

    private readonly ISshWriter writer;
    private readonly string language;

    private bool closed;
    private BufferedAsyncResult readResult;        
public QueuedStream(ISshWriter conn, string language) {
    this.writer = conn;
    // A null language is stored as an empty string, so ClientVersion never returns null.
    this.language = language ?? "";
    this.readResult = new BufferedAsyncResult();
}
/// <summary>
/// Always 0: no SSH channel stands behind this stream.
/// </summary>
int ISshStream.ChannelId { get { return 0; } }
bool ISshStream.IsClosed { get { return closed; } }

/// <summary>
/// Outgoing server data is delivered to the pending reader; the return value is how much that read
/// accepted, and it may be less than cnt.
/// </summary>
int ISshStream.Write4(byte[] buf, int pos, int cnt) {
    if (this.closed) {
        throw new InvalidOperationException(StringLookup.GetString(107592));
    }
    return this.readResult.Supply(buf, pos, cnt);
}

int ISshStream.Write3(int blockBytesRemained, byte[] b_, int offset, int count) {
    // Only the unblocked form, with -1, is accepted.
    if (blockBytesRemained != -1) {
        throw new InvalidOperationException(StringLookup.GetString(107549));
    }
    if (this.closed) {
        throw new InvalidOperationException(StringLookup.GetString(107592));
    }
    return this.readResult.Supply(b_, offset, count);
}

void ISshStream.AdjustWindow() {
}

void ISshStream.Close(int? timeOutMs) { CloseCore(); }
void ISshStream.SendEof() { CloseCore(); }

    /// <summary>
    /// A close from the user also disconnects the writer, while a close from the SSH side only
    /// marks the stream closed and ends a pending read, which avoids calling back into the writer.
    /// </summary>
    public override void Close() {
        this.writer.Close();
        CloseCore();
    }

    private void CloseCore() {
        this.closed = true;
        // A pending read ends with zero bytes, the end of the stream.
        this.readResult.Supply(new byte[0], 0, 0);
        base.Close();
    }

    /// <summary>
    /// All reads share one result object, so only one read may be outstanding at a time.
    /// </summary>
    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
        this.readResult.Start(buffer, offset, count, callback, state);
        if (this.closed) {
            // After closure a read ends at once with zero bytes.
            this.readResult.Supply(new byte[0], 0, 0);
        }
        return this.readResult;
    }

    public override int EndRead(IAsyncResult asyncResult) {
        // Only the shared result object is accepted; any other IAsyncResult throws.
        if (asyncResult != this.readResult) {
            throw new InvalidOperationException(StringLookup.GetString(107582));
        }
        return this.readResult.Finish();
    }

    /// <summary>
    /// The synchronous read is the async pair run back to back, blocking in EndRead until data
    /// arrives or the stream is closed.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
        BeginRead(buffer, offset, count, null, null);
        return EndRead(this.readResult);
    }

    /// <summary>
    /// Client bytes go to the writer's packet splitter; framing errors there close the connection
    /// instead of throwing to the caller.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) {
        this.writer.Write(buffer, offset, count);
    }

    /// <summary>Gets the language of this connection.</summary>
    string ISshStream.ClientVersion { get { return this.language; } }

    /// <summary>Gets a value that indicates whether the current stream supports reading.</summary>
    public override bool CanRead {
        get { return true; }
    }

    /// <summary>Gets a value that indicates whether the current stream supports seeking.</summary>
    /// <returns>Seeking is not supported - <c>false</c>.</returns>
    public override bool CanSeek {
        get { return false; }
    }

    /// <summary>Gets a value indicating whether the current stream supports writing.</summary>
    /// <returns>Writing is supported - <c>true</c>.</returns>
    public override bool CanWrite {
        get { return true; }
    }

    /// <summary>Does nothing.</summary>
    public override void Flush() {
    }

    /// <summary>Length is not supported - calling this property throws an exception.</summary>
    public override long Length {
        get { throw new NotSupportedException(); }
    }

    /// <summary>Position is not supported - calling this property throws an exception.</summary>
    public override long Position {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    /// <summary>Seeking is not supported - calling this method throws an exception.</summary>
    public override long Seek(long offset, SeekOrigin origin) {
        throw new NotSupportedException();
    }

    /// <summary>Seeking is not supported - calling this method throws an exception.</summary>
    public override void SetLength(long value) {
        throw new NotSupportedException();
    }
}
