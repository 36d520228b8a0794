/*
 * Wraps a stream and reports how many bytes pass through it in each direction through
 * ReadThrottled and WriteThrottled, limiting how often those reports fire. Each read or write
 * calls Report both before and after the transfer. Bytes build up in a pending counter until the
 * filter accepts the pending count and the time since the last report; then they move into the
 * total and an event is raised. Reads and writes keep separate counters, timestamps and stages,
 * and releasing the stream raises a final Finished report for each direction.
 */
using System;
using System.IO;
using System.Threading;

internal class ThrottledStream : NonClosingStream
{
  private sealed class ThresholdFilter
  {
    public long MinBytes;

    public TimeSpan MinElapsed;

    /// <summary>
    /// Both thresholds must be met: with MinBytes 1024 and MinElapsed one second, 2000 bytes after
    /// half a second do not match.
    /// </summary>
    public bool Matches(long bytes, TimeSpan elapsed)
    {
      if (bytes >= MinBytes)
        return elapsed >= MinElapsed;
      return false;
    }
  }

  private EventHandler<ThrottleEventArgs> readThrottled;
  private EventHandler<ThrottleEventArgs> writeThrottled;
  private readonly Func<long, TimeSpan, bool> filter;
  private long readTotal;
  private long writeTotal;
  private DateTime lastReadTime;
  private DateTime lastWriteTime;
  private long pendingReadBytes;
  private long pendingWriteBytes;
  private Stage readState;
  private Stage writeState;
  private readonly long readStepBytes = -1L;
  private readonly long writeStepBytes = -1L;

  public event EventHandler<ThrottleEventArgs> ReadThrottled
  {
    add
    {
      EventHandler<ThrottleEventArgs> eventHandler1 = readThrottled;
      EventHandler<ThrottleEventArgs> eventHandler2;
      do
      {
        eventHandler2 = eventHandler1;
        EventHandler<ThrottleEventArgs> eventHandler3 = (EventHandler<ThrottleEventArgs>) Delegate.Combine(eventHandler2, value);
        eventHandler1 = Interlocked.CompareExchange<EventHandler<ThrottleEventArgs>>(ref readThrottled, eventHandler3, eventHandler2);
      }
      while (eventHandler1 != eventHandler2);
    }
    remove
    {
      EventHandler<ThrottleEventArgs> eventHandler1 = readThrottled;
      EventHandler<ThrottleEventArgs> eventHandler2;
      do
      {
        eventHandler2 = eventHandler1;
        EventHandler<ThrottleEventArgs> eventHandler3 = (EventHandler<ThrottleEventArgs>) Delegate.Remove(eventHandler2, value);
        eventHandler1 = Interlocked.CompareExchange<EventHandler<ThrottleEventArgs>>(ref readThrottled, eventHandler3, eventHandler2);
      }
      while (eventHandler1 != eventHandler2);
    }
  }

  public event EventHandler<ThrottleEventArgs> WriteThrottled
  {
    add
    {
      EventHandler<ThrottleEventArgs> eventHandler1 = writeThrottled;
      EventHandler<ThrottleEventArgs> eventHandler2;
      do
      {
        eventHandler2 = eventHandler1;
        EventHandler<ThrottleEventArgs> eventHandler3 = (EventHandler<ThrottleEventArgs>) Delegate.Combine(eventHandler2, value);
        eventHandler1 = Interlocked.CompareExchange<EventHandler<ThrottleEventArgs>>(ref writeThrottled, eventHandler3, eventHandler2);
      }
      while (eventHandler1 != eventHandler2);
    }
    remove
    {
      EventHandler<ThrottleEventArgs> eventHandler1 = writeThrottled;
      EventHandler<ThrottleEventArgs> eventHandler2;
      do
      {
        eventHandler2 = eventHandler1;
        EventHandler<ThrottleEventArgs> eventHandler3 = (EventHandler<ThrottleEventArgs>) Delegate.Remove(eventHandler2, value);
        eventHandler1 = Interlocked.CompareExchange<EventHandler<ThrottleEventArgs>>(ref writeThrottled, eventHandler3, eventHandler2);
      }
      while (eventHandler1 != eventHandler2);
    }
  }

  public override bool CanSeek
  {
    get
    {
      return false;
    }
  }

  public override long Position
  {
    get
    {
      return base.Position;
    }
    set
    {
      throw new NotSupportedException(StringLookup.GetString(39395));
    }
  }

  /// <summary>
  /// A null filter falls back to HasPendingBytes, which fires whenever any bytes are pending. Both
  /// timestamps start here, so the first elapsed time is measured from construction.
  /// </summary>
  public ThrottledStream(Stream stream, Func<long, TimeSpan, bool> filter, long readStepBytes, long writeStepBytes)
    : base(stream)
  {
    Func<long, TimeSpan, bool> func = filter;
    if (filter == null)
      func = HasPendingBytes;
    this.filter = func;
    this.readStepBytes = readStepBytes;
    this.writeStepBytes = writeStepBytes;
    this.lastReadTime = DateTime.UtcNow;
    this.lastWriteTime = DateTime.UtcNow;
  }

  /// <summary>
  /// All the asynchronous methods throw, so byte counting happens only in the synchronous Read,
  /// ReadByte, Write and WriteByte overrides.
  /// </summary>
  public sealed override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
  {
    throw new NotSupportedException(StringLookup.GetString(39514));
  }

  public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
  {
    throw new NotSupportedException(StringLookup.GetString(39450));
  }

  public override int EndRead(IAsyncResult asyncResult)
  {
    throw new NotSupportedException(StringLookup.GetString(39641));
  }

  public override void EndWrite(IAsyncResult asyncResult)
  {
    throw new NotSupportedException(StringLookup.GetString(39579));
  }

  public override long Seek(long offset, SeekOrigin origin)
  {
    throw new NotSupportedException(StringLookup.GetString(39772));
  }

  public override void SetLength(long value)
  {
    throw new NotSupportedException(StringLookup.GetString(39777));
  }

  /// <summary>
  /// With the default filter, the first Read raises an Initial report with a total of 0 before
  /// reading, then a report with the bytes just read. A later Read with nothing pending skips its
  /// first report.
  /// </summary>
  public override int Read(byte[] buffer, int offset, int count)
  {
    ReportRead();
    int num = base.Read(buffer, offset, count);
    pendingReadBytes += num;
    ReportRead();
    return num;
  }

  public override int ReadByte()
  {
    ReportRead();
    int num = base.ReadByte();
    // ReadByte returns -1 at end of stream, and that adds nothing to the count.
    if (num >= 0)
      ++pendingReadBytes;
    ReportRead();
    return num;
  }

  public override void Write(byte[] buffer, int offset, int count)
  {
    ReportWrite();
    base.Write(buffer, offset, count);
    // Counts the requested count, because the base Write returns no count.
    pendingWriteBytes += count;
    ReportWrite();
  }

  public override void WriteByte(byte value)
  {
    ReportWrite();
    base.WriteByte(value);
    ++pendingWriteBytes;
    ReportWrite();
  }

  private static bool HasPendingBytes(long bytes, TimeSpan elapsed)
  {
    return bytes > 0L;
  }

  private void ReportRead()
  {
    Report(new Action<ThrottleEventArgs>(this.OnReadThrottled), ref readState, readStepBytes, ref lastReadTime, ref readTotal, ref pendingReadBytes);
  }

  private void ReportWrite()
  {
    Report(new Action<ThrottleEventArgs>(this.OnWriteThrottled), ref writeState, writeStepBytes, ref lastWriteTime, ref writeTotal, ref pendingWriteBytes);
  }

  /// <summary>
  /// Only the Running stage consults the filter; Initial and Finished reports always fire. Pending
  /// bytes move into the total and the timestamp resets only when a report fires, so skipped bytes
  /// carry over to the next one. Initial changes to Running after its single report, and Finished
  /// stays set.
  /// </summary>
  private void Report(Action<ThrottleEventArgs> raise, ref Stage state, long stepBytes, ref DateTime lastTime, ref long totalBytes, ref long pendingBytes)
  {
    DateTime utcNow = DateTime.UtcNow;
    TimeSpan timeSpan = utcNow - lastTime;
    if (state == Stage.Running && !filter(pendingBytes, timeSpan))
      return;
    lastTime = utcNow;
    totalBytes += pendingBytes;
    pendingBytes = 0L;
    // stepBytes is a by-value copy, so replacing it with the total affects only this Finished
    // report and leaves the configured field unchanged.
    if (state == Stage.Finished)
      stepBytes = totalBytes;
    raise(new ThrottleEventArgs(totalBytes, stepBytes, state));
    if (state == Stage.Initial)
      state = Stage.Running;
  }

  protected virtual void OnReadThrottled(ThrottleEventArgs e)
  {
    if (readThrottled == null)
      return;
    readThrottled(this, e);
  }

  protected virtual void OnWriteThrottled(ThrottleEventArgs e)
  {
    if (writeThrottled == null)
      return;
    writeThrottled(this, e);
  }

  /// <summary>
  /// Marks each direction Finished and reports it, so each raises a final event even if nothing was
  /// transferred. A stream that was never used therefore never raises an Initial report.
  /// </summary>
  protected override void ReleaseResources()
  {
    base.ReleaseResources();
    writeState = Stage.Finished;
    ReportWrite();
    readState = Stage.Finished;
    ReportRead();
  }
}
