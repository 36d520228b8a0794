/*
 * Buffers written bytes in a queue of 64 KiB arrays and returns them first in, first out, and
 * reading consumes them. Each Read dequeues spent chunks and lowers Length, so Length is always
 * the number of unread bytes. Writes fill the newest chunk and allocate and enqueue a fresh one
 * when it is full. Reads walk the chunks from the oldest. Seek, Position and SetLength throw.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class ChunkedMemoryStream : Stream
{
  private const int ChunkSize = 65536;
  private readonly Queue<byte[]> chunks;
  private long length;
  private byte[] readChunk;
  private int readOffset;
  private byte[] writeChunk;
  private int writeOffset;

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
      return true;
    }
  }

  public override long Length
  {
    get
    {
      return length;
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

  public ChunkedMemoryStream()
  {
    this.readChunk = null;
    // Both offsets start at the chunk size, so the first write allocates a chunk and the first
    // read dequeues one instead of indexing a null array.
    this.readOffset = 65536;
    this.writeOffset = 65536;
    this.chunks = new Queue<byte[]>();
  }

  public override long Seek(long offset, SeekOrigin origin)
  {
    throw new NotSupportedException();
  }

  public override void SetLength(long v)
  {
    throw new NotSupportedException();
  }

  public override void Flush()
  {
  }

  /// <summary>
  /// Close does nothing, so buffered bytes stay readable after the stream is closed.
  /// </summary>
  public override void Close()
  {
  }

  public override void WriteByte(byte value)
  {
    if (this.writeOffset == 65536)
    {
      this.writeChunk = new byte[65536];
      this.writeOffset = 0;
      chunks.Enqueue(this.writeChunk);
    }
    this.writeChunk[writeOffset] = value;
    ++this.writeOffset;
    ++length;
  }

  public override void Write(byte[] buffer, int offset, int count)
  {
    while (count > 0)
    {
      // The local length is the number of bytes copied on this pass, while this.length is the
      // field. Writing 70000 bytes into a fresh stream: the first pass finds no room, enqueues a
      // chunk and copies 65536 bytes; the second pass enqueues another chunk and copies 4464.
      int length = Math.Min(count, 65536 - this.writeOffset);
      if (length == 0)
      {
        this.writeChunk = new byte[65536];
        this.writeOffset = 0;
        chunks.Enqueue(this.writeChunk);
        length = Math.Min(count, 65536);
      }
      Array.Copy(buffer, offset, this.writeChunk, this.writeOffset, length);
      offset += length;
      count -= length;
      this.writeOffset += length;
      this.length += length;
    }
  }

  public override int Read(byte[] buffer, int offset, int count)
  {
    int num1 = 0;
    // Clamping to the unread count keeps the loop from dequeuing an empty queue. Asking for 100000
    // bytes when 70000 are unread copies 65536 bytes, then 4464.
    count = (int) Math.Min((long) count, length);
    while (count != 0)
    {
      if (this.readOffset == 65536)
      {
        this.readChunk = chunks.Dequeue();
        this.readOffset = 0;
      }
      int num2 = Math.Min(count, 65536 - this.readOffset);
      Array.Copy(this.readChunk, this.readOffset, buffer, offset, num2);
      this.readOffset += num2;
      offset += num2;
      count -= num2;
      length -= num2;
      num1 += num2;
    }
    return num1;
  }

  /// <summary>
  /// Drains every unread byte into one array, so afterwards Length is 0 and a second call returns
  /// an empty array.
  /// </summary>
  public byte[] ToArray()
  {
    int index = 0;
    int length = (int) this.length;
    byte[] buffer = new byte[length];
    while (length > 0)
    {
      int num = this.Read(buffer, index, length);
      if (num == 0)
        throw new InvalidOperationException(StringLookup.GetString(39713));
      index += num;
      length -= num;
    }
    return buffer;
  }
}
