/*
 * Connects a producer and a consumer through a bounded ring buffer, exposed as a write-only Writer
 * stream and a read-only Reader stream that block on each other. Writers fill free space and wait
 * on spaceAvailable when none is left; readers take buffered bytes and wait on dataAvailable when
 * the buffer is empty. writeLock and readLock serialize callers on each side, while stateLock
 * guards the ring buffer and the closed flags. Closing the writer lets readers drain what remains
 * and then see end of stream; closing the reader makes a writer that finds no space throw.
 */
using System;
using System.IO;
using System.Threading;

internal class PipeBuffer
{
  private readonly object stateLock = new object();
  private readonly object writeLock = new object();
  private readonly object readLock = new object();
  /// <summary>
  /// Each manual-reset event is set by the opposite side under stateLock and reset by a waiter
  /// under stateLock just before it waits. Because of this, a Set that happens between the check
  /// and the wait is not lost.
  /// </summary>
  private readonly ManualResetEvent dataAvailable = new ManualResetEvent(false);
  private readonly ManualResetEvent spaceAvailable = new ManualResetEvent(false);
  private readonly RingBuffer ringBuffer;
  private readonly Stream writer;
  private readonly Stream reader;
  /// <summary>
  /// Volatile so that the unlocked check in ReadByteInternal sees updates made under stateLock on
  /// other threads.
  /// </summary>
  private volatile bool writerClosed = false;
  private volatile bool readerClosed = false;
  private EventHandler spaceFreed;
  private EventHandler dataWritten;

  /// <summary>
  /// True when a read will not wait for data: either bytes are buffered, or the writer is closed
  /// and a read returns end of stream at once.
  /// </summary>
  public bool HasReadableData
  {
    get
    {
      lock (stateLock)
        return writerClosed || ringBuffer.Count > 0;
    }
  }

  public Stream Writer
  {
    get
    {
      return writer;
    }
  }

  public Stream Reader
  {
    get
    {
      return reader;
    }
  }

  public event EventHandler SpaceFreed
  {
    add
    {
      // Lock-free add: retries the compare-exchange until no other thread has replaced the
      // delegate between the read and the swap.
      EventHandler current = spaceFreed;
      EventHandler expected;
      do
      {
        expected = current;
        EventHandler updated = (EventHandler) Delegate.Combine(expected, value);
        current = Interlocked.CompareExchange<EventHandler>(ref spaceFreed, updated, expected);
      }
      while (current != expected);
    }
    remove
    {
      EventHandler current = spaceFreed;
      EventHandler expected;
      do
      {
        expected = current;
        EventHandler updated = (EventHandler) Delegate.Remove(expected, value);
        current = Interlocked.CompareExchange<EventHandler>(ref spaceFreed, updated, expected);
      }
      while (current != expected);
    }
  }

  public event EventHandler DataWritten
  {
    add
    {
      EventHandler current = dataWritten;
      EventHandler expected;
      do
      {
        expected = current;
        EventHandler updated = (EventHandler) Delegate.Combine(expected, value);
        current = Interlocked.CompareExchange<EventHandler>(ref dataWritten, updated, expected);
      }
      while (current != expected);
    }
    remove
    {
      EventHandler current = dataWritten;
      EventHandler expected;
      do
      {
        expected = current;
        EventHandler updated = (EventHandler) Delegate.Remove(expected, value);
        current = Interlocked.CompareExchange<EventHandler>(ref dataWritten, updated, expected);
      }
      while (current != expected);
    }
  }

  public int WritableCount
  {
    get
    {
      lock (stateLock)
        return ringBuffer.FreeSpace;
    }
  }

  public PipeBuffer(int capacity)
  {
    this.ringBuffer = new RingBuffer(capacity);
    this.writer = new PipeWriteStream(this);
    this.reader = new PipeReadStream(this);
  }

  private void WriteByteInternal(byte value)
  {
    byte[] buffer = new byte[1]{ value };
    this.WriteInternal(buffer, 0, 1);
  }

  /// <summary>
  /// Copies as much as currently fits and loops until every byte is stored, blocking while the
  /// buffer is full. Example with 10 bytes free and count 25: 10 bytes are copied, then the next
  /// pass finds no space, resets spaceAvailable and waits for a reader to free room.
  /// </summary>
  private void WriteInternal(byte[] buffer, int offset, int count)
  {
    CoreUtilities.ValidateBufferRange(buffer, offset, count);
    bool wroteAny = false;
    lock (writeLock)
    {
      while (count > 0)
      {
        lock (stateLock)
        {
          if (writerClosed)
            throw new ObjectDisposedException(StringLookup.GetString(39402));
          // When there is no free space and the reader is closed, nothing will ever drain the
          // buffer, so the write throws instead of waiting.
          int chunk = Math.Min(count, this.ringBuffer.FreeSpace);
          if (chunk > 0)
          {
            // A reader can only be waiting when the buffer was empty, so dataAvailable is set only
            // on the empty-to-non-empty transition.
            if (ringBuffer.Count == 0)
              dataAvailable.Set();
            this.ringBuffer.Write(buffer, offset, chunk);
            offset += chunk;
            count -= chunk;
            wroteAny = true;
            continue;
          }
          else if (readerClosed)
            throw new ObjectDisposedException(StringLookup.GetString(39402));
          else
            spaceAvailable.Reset();
        }
        // Waits outside stateLock so a reader can take it. The unbounded wait ends when a reader
        // frees space or either side closes.
        spaceAvailable.WaitOne(-1, false);
      }
    }
    // DataWritten fires once per call, after all locks are released, and only if at least one byte
    // was stored; a zero count raises nothing.
    if (!wroteAny)
      return;
    EventHandler eventHandler = dataWritten;
    if (eventHandler == null)
      return;
    eventHandler(this, EventArgs.Empty);
  }

  /// <summary>
  /// Returns up to count buffered bytes and does not wait for more once any are available. Returns
  /// 0 when count is 0, when the reader is closed, or when the writer is closed and the buffer is
  /// empty.
  /// </summary>
  private int ReadInternal(byte[] buffer, int offset, int count)
  {
    CoreUtilities.ValidateBufferRange(buffer, offset, count);
    if (count == 0)
      return 0;
    bool wasFull = false;
    lock (readLock)
    {
      while (true)
      {
        lock (stateLock)
        {
          if (readerClosed)
            return 0;
          if (ringBuffer.Count > 0)
          {
            // A writer can only be blocked when the buffer is full, so in that case spaceAvailable
            // is set, and SpaceFreed is raised after the locks are released.
            if (ringBuffer.FreeSpace == 0)
            {
              spaceAvailable.Set();
              wasFull = true;
            }
            count = ringBuffer.Read(buffer, offset, count);
            break;
          }
          if (writerClosed)
            return 0;
          dataAvailable.Reset();
        }
        dataAvailable.WaitOne(-1, false);
      }
    }
    if (wasFull)
    {
      EventHandler eventHandler = spaceFreed;
      if (eventHandler != null)
        eventHandler(this, EventArgs.Empty);
    }
    return count;
  }

  /// <summary>
  /// Follows the same protocol as ReadInternal for one byte and returns -1 at end of stream. Unlike
  /// ReadInternal, a closed reader throws here instead of returning 0.
  /// </summary>
  private int ReadByteInternal()
  {
    if (readerClosed)
      throw new ObjectDisposedException(StringLookup.GetString(39402));
    bool wasFull = false;
    int value;
    lock (readLock)
    {
      while (true)
      {
        lock (stateLock)
        {
          if (ringBuffer.Count > 0)
          {
            if (ringBuffer.FreeSpace == 0)
            {
              spaceAvailable.Set();
              wasFull = true;
            }
            value = ringBuffer.ReadByte();
            break;
          }
          if (writerClosed)
            return -1;
          dataAvailable.Reset();
        }
        dataAvailable.WaitOne(-1, false);
      }
    }
    if (wasFull)
    {
      EventHandler eventHandler = spaceFreed;
      if (eventHandler != null)
        eventHandler(this, EventArgs.Empty);
    }
    return value;
  }

  /// <summary>
  /// Sets dataAvailable so blocked readers wake, drain anything left and then see the closed
  /// writer; DataWritten is raised so listeners also learn of the end.
  /// </summary>
  private void CloseWriter()
  {
    lock (stateLock)
    {
      writerClosed = true;
      dataAvailable.Set();
    }
    EventHandler eventHandler = dataWritten;
    if (eventHandler == null)
      return;
    eventHandler(this, EventArgs.Empty);
  }

  /// <summary>
  /// Wakes a blocked writer, which then finds readerClosed and throws.
  /// </summary>
  private void CloseReader()
  {
    lock (stateLock)
    {
      readerClosed = true;
      spaceAvailable.Set();
    }
  }

  /// <summary>
  /// Discards buffered data, then closes both sides. CloseWriter and CloseReader lock stateLock
  /// again, which Monitor allows on the same thread, so DataWritten handlers run while stateLock is
  /// still held.
  /// </summary>
  public void Close()
  {
    lock (stateLock)
    {
      this.ringBuffer.Reset();
      CloseWriter();
      CloseReader();
      spaceAvailable.Set();
    }
  }

  /// <summary>
  /// Write-only view that forwards writes to the owner; releasing it closes only the writer side.
  /// </summary>
  private class PipeWriteStream : StreamBase
  {
    private readonly PipeBuffer owner;

    public override bool CanRead
    {
      get
      {
        return false;
      }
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
        return true;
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

    public PipeWriteStream(PipeBuffer owner)
    {
      this.owner = owner;
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      owner.WriteInternal(buffer, offset, count);
    }

    protected override void ReleaseResources()
    {
      owner.CloseWriter();
    }
  }

  /// <summary>
  /// Read-only view that forwards reads to the owner; releasing it closes only the reader side.
  /// </summary>
  private class PipeReadStream : StreamBase
  {
    private readonly PipeBuffer owner;

    public override bool CanRead
    {
      get
      {
        return true;
      }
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

    public PipeReadStream(PipeBuffer owner)
    {
      this.owner = owner;
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      return owner.ReadInternal(buffer, offset, count);
    }

    public override int ReadByte()
    {
      return owner.ReadByteInternal();
    }

    public override long Seek(long offset, SeekOrigin origin)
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

    protected override void ReleaseResources()
    {
      owner.CloseReader();
    }
  }
}
